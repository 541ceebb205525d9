/*
 * Signs a user in and hands the session to the rest of the app. BtnSignIn_Click logs in through
 * ApiClient, fetches the company role to decide access, and stops with a message if the session
 * may not use the connector. On success it saves the session, sets the process-wide API key and
 * subscribes a handler that saves refreshed tokens. It then opens the dashboard, attaches it to
 * the tray, starts sync and hides itself.
 */
using System;
using System.Threading;
using System.Windows;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;

namespace JalsaVia.Windows
{
    /// <summary>Crew sign-in; only Super Admins and users with Attendance write may use the connector.</summary>
    public partial class LoginWindow : Window
    {
        private const string NoAccessMessage =
            "JalsaVia is available to Super Admins and to users with Attendance write access. " +
            "Ask your administrator to give your role Attendance write permission.";

        private readonly AppConfig _config;
        private readonly ApiClient _api;
        private readonly SessionStore _sessionStore;
        private readonly SyncService _sync;
        private readonly TrayManager _tray;

        public LoginWindow(AppConfig config, ApiClient api, SessionStore sessionStore, SyncService sync, TrayManager tray, string? message = null)
        {
            _config = config;
            _api = api;
            _sessionStore = sessionStore;
            _sync = sync;
            _tray = tray;
            InitializeComponent();
            App.ApplyWindowIcon(this);
            // An optional message passed by the caller is shown as soon as the window opens.
            ShowMessage(message);
        }

        private void ShowMessage(string? message)
        {
            lblMessage.Text = message ?? "";
            // Blank text collapses the label so it takes no space.
            lblMessage.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed, but the password is kept exactly as typed.
            var username = txtUsername.Text.Trim();
            var password = txtPassword.Password;
            if (username.Length == 0 || password.Length == 0)
            {
                ShowMessage("Enter your Crew username and password.");
                return;
            }

            // Disabled while awaiting so a second click cannot start a parallel sign-in; finally
            // re-enables it on every path.
            btnSignIn.IsEnabled = false;
            ShowMessage(null);
            try
            {
                var session = await _api.LoginAsync(username, password);
                var role = await _api.GetCompanyRoleAsync(session.CompanyId, CancellationToken.None, session.TenantId);
                // Without a role, the session keeps the access the login response gave it.
                if (role != null)
                    session.ApplyAccess(role);
                Logger.Log($"[Login] {session.Username} company={session.CompanyId} role={session.RoleName ?? "none"} allowed={session.CanUseConnector}");
                // A denied user gets no saved session and no sync.
                if (!session.CanUseConnector)
                {
                    ShowMessage(NoAccessMessage);
                    return;
                }

                _sessionStore.Save(session);
                AppConfig.SessionApiKey = session.ConnectorApiKey;
                _api.SetSession(session);
                // The handler is added on each successful sign-in and never removed, which is why
                // it checks which session is current.
                _api.AccessTokenRefreshed += (newToken, newRefreshToken) =>
                {
                    // A later sign-in has its own session: leave it alone.
                    if (!ReferenceEquals(_sessionStore.Load(), session)) return;
                    session.Token = newToken;
                    // Blank values from the refresh leave the stored refresh token and connector
                    // key as they were.
                    if (!string.IsNullOrWhiteSpace(newRefreshToken))
                        session.RefreshToken = newRefreshToken;
                    if (!string.IsNullOrWhiteSpace(_api.IssuedConnectorApiKey))
                        session.ConnectorApiKey = _api.IssuedConnectorApiKey;
                    _sessionStore.Save(session);
                    Logger.Log("[Login] Persisted refreshed access token to session store.");
                };

                var dashboard = new DashboardWindow(_config, _api, _sync, _sessionStore, _tray, session);
                // The tray gets a callback that applies a pending update when the app is idle.
                _tray.AttachWindow(dashboard, () => _sync.TryApplyPendingUpdateIfIdleAsync());
                _sync.Start(session);
                dashboard.Show();
                // Hidden, not closed: the tray's close handler would hide the dashboard instead.
                Hide();
            }
            catch (ApiException ex)
            {
                // Status codes 400 and 401 show the server's own message; other statuses get a
                // prefix.
                ShowMessage(ex.StatusCode == 401 || ex.StatusCode == 400 ? ex.Message : "Sign-in failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("[Login] Sign-in failed: " + ex.Message);
                // Any other failure is shown as a connection problem; the details go only to the
                // log.
                ShowMessage("Crew could not be reached. Check the internet connection and try again.");
            }
            finally
            {
                btnSignIn.IsEnabled = true;
            }
        }
    }
}

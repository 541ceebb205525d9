using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using JalsaVia.Windows;

namespace JalsaVia
{
    public partial class App : Application
    {
        // Three-part assembly version (e.g. "1.4.16"); "1.0.0" when the assembly has none.
        public static readonly string AppVersion =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        // One instance only: a second launch (double-click the exe, the Start menu shortcut, ...)
        // must not start a second background sync loop or a second tray icon fighting over the
        // same device cache. The first instance keeps running; the second one just exits.
        private static Mutex _singleInstanceMutex;

        // Named event the second instance pulses to ask the running instance to show its window.
        // Local\ scope matches the mutex: one copy per Windows session.
        private const string ShowRequestEventName = "Local\\JalsaVia.ShowRequest";
        private static EventWaitHandle _showRequestEvent;

        private TrayManager _tray;

        // Set the title-bar / taskbar icon for a window. The exe's own icon (PE-embedded via the
        // csproj ApplicationIcon) never shows because the WPF window is hosted from the default
        // dotnet.exe shell and .Icon isn't set explicitly, so the window falls back to defaults.
        public static void ApplyWindowIcon(Window window)
        {
            try
            {
                var icoPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
                    "Resources", "tray-icon.ico");
                if (!File.Exists(icoPath))
                {
                    Logger.Log($"[App] Window icon not applied: {icoPath} does not exist.");
                    return;
                }

                // The apps toolbar renders a .ico by the alpha channel of its LARGEST frame
                // (32x32, 32bpp) rather than snapping to the frame nearest the rendered size.
                // Handing WPF a multi-frame object can make the window adopt a different
                // (e.g. 16x16) frame as its primary, which the toolbar then stretches to ~28px
                // and turns into a solid square. Hand over ONLY the largest frame so the window
                // icon is authored entirely at the size the shell actually draws.
                var frame = new IconBitmapDecoder(
                                new Uri(icoPath, UriKind.Absolute),
                                BitmapCreateOptions.None,
                                BitmapCacheOption.OnLoad)
                            .Frames
                            .OrderByDescending(f => f.PixelWidth)
                            .FirstOrDefault();
                window.Icon = frame ?? (System.Windows.Media.ImageSource)new BitmapImage(
                                  new Uri(icoPath, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                Logger.Log($"[App] Window icon load failed (non-fatal): {ex.Message}");
            }
        }

        public App()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                var msg = e.Exception?.ToString() ?? "Unknown error";
                try { Logger.Log($"[App] UNHANDLED EXCEPTION: {msg}"); } catch { }
                MessageBox.Show($"JalsaVia encountered an unexpected error:\n\n{e.Exception?.Message}\n\nPlease contact support@vendor.example",
                    "JalsaVia Error", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var msg = (e.ExceptionObject as Exception)?.ToString() ?? e.ExceptionObject?.ToString() ?? "Unknown";
                try { Logger.Log($"[App] FATAL EXCEPTION: {msg}"); } catch { }
                MessageBox.Show($"JalsaVia has crashed unexpectedly.\n\n{(e.ExceptionObject as Exception)?.Message ?? "Fatal error"}",
                    "JalsaVia Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _singleInstanceMutex = new Mutex(true, "Local\\JalsaVia.SingleInstance", out var createdNew);
            if (!createdNew)
            {
                // A copy is already running (most commonly silent in the tray). Pulse its
                // show-request event so it brings its dashboard to the foreground - otherwise a
                // double-click would look like the app is gone. If that fails, fall back to the
                // old plain notice.
                try
                {
                    using var showEvent = EventWaitHandle.OpenExisting(ShowRequestEventName);
                    showEvent.Set();
                }
                catch (Exception ex)
                {
                    try { Logger.Log($"[App] Could not signal running instance to show itself: {ex.Message}"); } catch { }
                    MessageBox.Show("JalsaVia is already running. Please open it from the tray icon.",
                        "JalsaVia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown();
                return;
            }

            var isAutoStart = e.Args != null && Array.Exists(e.Args, a =>
                string.Equals(a, "/autostart", StringComparison.OrdinalIgnoreCase));

            // Top-level safety net for the whole startup path. The App ctor's
            // DispatcherUnhandledException handler does NOT cover exceptions thrown while this
            // method is still running. Wrap everything so any startup failure is logged,
            // surfaced, and exits cleanly.
            try
            {
                StartupCore(isAutoStart);
            }
            catch (Exception ex)
            {
                try { Logger.Log($"[App] STARTUP FAILED: {ex}"); } catch { }
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VendorCo", "JalsaVia", "logs");
                MessageBox.Show(
                    $"JalsaVia failed to start.\n\nError: {ex.Message}\n\nLog files are at:\n{logDir}\n\nPlease send the log file to support@vendor.example",
                    "JalsaVia - Startup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void StartupCore(bool isAutoStart)
        {
            // Code pages (ISO-8859-1 / Windows-1252 WebName strings) are NOT built into
            // .NET 5+. Without this registration, Encoding.GetEncoding("ISO-8859-1") throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Pin TLS 1.2 for ServicePointManager (HttpWebRequest).
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The connector makes frequent small POSTs through the HttpWebRequest /
            // ServicePointManager stack, which defaults to 2 connections per endpoint.
            // Raise the limit, skip Expect:100-continue (an extra roundtrip on POSTs), and disable
            // Nagle so small JSON bodies go out immediately.
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VendorCo", "JalsaVia");
            Directory.CreateDirectory(appDataDir);
            Directory.CreateDirectory(Path.Combine(appDataDir, "logs"));

            Logger.Init(Path.Combine(appDataDir, "logs"));
            Logger.Log($"[App] JalsaVia v{AppVersion} starting (WPF / SoftwareRender)");
            Logger.Log($"[App] OS: {JalsaVia.Windows.WindowsCompatibility.OsVersionLabel()}");

            DeviceCredentialStore.Init(appDataDir);
            // Last-good device cache - an empty API answer can never reach the machine
            // as "no devices".
            DeviceCacheStore.Init(appDataDir);
            RemoteLogShipper.Init(appDataDir);
            DashboardSettingsStore.Init(appDataDir);

            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var configPath = Path.Combine(exeDir, "Resources", "config.json");
            Logger.Log($"[App] Config: {configPath}");

            var config = AppConfig.Load(configPath);
            NetworkDiscoveryService.Subnets = config.DiscoverySubnets;
            var sessionStore = new SessionStore(appDataDir);
            var api = new ApiClient(config);
            // Arm the on-disk gate-state cache before the first gate call the app makes.
            api.UseAuthGateStateDirectory(appDataDir);

            var updater = new Updater(config);
            var sync = new SyncService(config, api, updater);

            if (!AutoStart.TurnedOffByUser)
                AutoStart.Enable();

            _tray = new TrayManager();
            sync.SetTrayManager(_tray);

            _tray.QuitRequested += () => { sync.Stop(); Shutdown(); };

            // Any second launch while we run pulses this event; bring the dashboard (or login
            // window) to the front. Without it, double-clicking the desktop icon while the
            // app is silent in the tray looks like the app vanished.
            _showRequestEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowRequestEventName);
            var showWatcher = new Thread(() =>
            {
                while (true)
                {
                    _showRequestEvent.WaitOne();
                    Dispatcher.BeginInvoke(new Action(() => _tray?.RequestShow()));
                }
            }) { IsBackground = true };
            showWatcher.Start();

            Logger.Log("[App] Launch mode: " + (isAutoStart ? "autostart (silent, tray only)" : "normal"));

            var session = sessionStore.Load();

            if (session != null && session.IsValid())
            {
                Logger.Log("[App] Existing session — opening dashboard.");
                AppConfig.SessionApiKey = session.ConnectorApiKey;
                api.SetSession(session);

                api.AccessTokenRefreshed += (newToken, newRefreshToken) =>
                {
                    // After a sign-out and a new sign-in, the new session saves its own tokens.
                    if (!ReferenceEquals(sessionStore.Load(), session)) return;
                    session.Token = newToken;
                    if (!string.IsNullOrWhiteSpace(newRefreshToken))
                        session.RefreshToken = newRefreshToken;
                    // Pick up a connector key the server issued during the refresh.
                    if (!string.IsNullOrWhiteSpace(api.IssuedConnectorApiKey))
                        session.ConnectorApiKey = api.IssuedConnectorApiKey;
                    sessionStore.Save(session);
                    Logger.Log("[App] Persisted refreshed access token to session store.");
                };

                var dashboard = new DashboardWindow(config, api, sync, sessionStore, _tray, session);
                _tray.AttachWindow(dashboard, () => sync.TryApplyPendingUpdateIfIdleAsync());
                sync.Start(session);

                // Properly async: session restore must not block the only UI thread.
                // Network checks run after the window is on screen.
                _ = RecheckConnectorAccessAsync(api, sessionStore, session, dashboard);

                if (!isAutoStart)
                    dashboard.Show();
            }
            else
            {
                Logger.Log("[App] No valid session — opening login.");
                var loginWindow = new LoginWindow(config, api, sessionStore, sync, _tray);
                _tray.AttachWindow(loginWindow);
                loginWindow.Show();
                loginWindow.WindowState = WindowState.Normal;
                loginWindow.Activate();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Persist whatever the drain timer had not shipped yet for the next start.
            RemoteLogShipper.PersistSpool();
            _tray?.Dispose();
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch { /* not owned (e.g. never acquired) - harmless */ }
            _singleInstanceMutex?.Dispose();
            _showRequestEvent?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// When true, a saved session whose user no longer has connector access
        /// (Super Admin or Attendance write) is signed out at startup.
        /// </summary>
        private static readonly bool SignOutSavedSessionsWithoutAccess = true;

        /// <summary>
        /// Fresh role lookup once the dashboard is up; signs the connector out when the
        /// saved user no longer has connector access. A failed check keeps the session.
        /// </summary>
        private static async System.Threading.Tasks.Task RecheckConnectorAccessAsync(
            ApiClient api, SessionStore sessionStore, AuthSession session, DashboardWindow dashboard)
        {
            try
            {
                // A saved session for someone who was deactivated since the last login:
                // sign the connector out to the login screen.
                if (AuthFailurePolicy.IsDeadLoginCode(api.AuthBlockedCode))
                {
                    Logger.Log($"[Access] Saved login for {session.Username} belongs to an inactive employee - signing out.");
                    RemoteLogShipper.Enqueue("WARN",
                        $"[Access] company={session.CompanyId} user={session.Username}: employee inactive - signed out to the sign-in screen.");
                    await dashboard.Dispatcher.InvokeAsync(() => dashboard.SignOut(
                        "This Crew account is no longer active. Please sign in with an active Super Admin or Attendance account."));
                    return;
                }

                var gateRow = await api.GetCompanyRoleAsync(session.CompanyId);
                if (gateRow is null) return;
                var wasAdmin = session.IsAdmin;
                session.ApplyAccess(gateRow);

                var line = $"[Access] company={session.CompanyId} ({session.CompanyName}) user={session.Username} "
                         + $"role={session.RoleName ?? "none"} superAdmin={session.IsSuperAdmin} "
                         + $"attendanceWrite={session.CanManageAttendance} allowed={session.CanUseConnector}";
                Logger.Log(line);
                // Every startup's access decision - the audit trail for "why was X
                // signed out / allowed in".
                RemoteLogShipper.Enqueue(session.CanUseConnector ? "INFO" : "WARN",
                    session.CanUseConnector ? line : line + (SignOutSavedSessionsWithoutAccess
                        ? " - signed out (needs Super Admin or Attendance write)"
                        : " - would be refused under the Super Admin / Attendance write rule"));

                if (session.CanUseConnector)
                {
                    sessionStore.Save(session);
                    return;
                }
                if (!SignOutSavedSessionsWithoutAccess)
                {
                    session.AccessVerified = false;
                    session.IsAdmin = wasAdmin || session.IsAdmin;
                    sessionStore.Save(session);
                    return;
                }
                Logger.Log($"[Access] {session.Username} no longer has connector access - signing out.");
                await dashboard.Dispatcher.InvokeAsync(() => dashboard.SignOut(
                    "JalsaVia is available to Super Admins and to users with Attendance write access. " +
                    "Ask your administrator to give your role Attendance write permission."));
            }
            catch (Exception ex)
            {
                Logger.Log($"[Access] Startup check failed (keeping session): {ex.Message}");
            }
        }
    }
}

/*
 * Holds the dashboard window's view logic and the small types it uses. The window switches between
 * the device list and a logs panel, edits devices in a form, and lists a device's users in three
 * tabbed grids. Device rows follow sync progress events, which are posted to the UI thread. Device
 * reads go through the shared sync service, after which the list or the logs view is redrawn from
 * local stores. Grid sort orders round-trip as text through DeviceGridSortSerializer into
 * DashboardSettings, which DashboardSettingsStore caches and writes to a JSON file once Init has
 * set its folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using Newtonsoft.Json;
using static JalsaVia.Services.DeviceErrorMessages;

namespace JalsaVia.Windows
{
    /// <summary>
    /// SetAppView maps Center to the "devices" panel and Logs to the "logs" panel.
    /// </summary>
    public enum MgmtAppView { Center, Logs }

    /// <summary>
    /// TryDeserialize accepts None as a direction. FetchUsersGridSort sorts None ascending, like
    /// Asc.
    /// </summary>
    public enum MgmtColumnSortDir { None, Asc, Desc }

    /// <summary>
    /// RefreshLogsFromMachineOrCacheAsync only writes this value into its log line.
    /// </summary>
    public enum FetchReloadRestartLocation { UidRow0 }

    public enum LogsTab { Attendance }

    public enum device_way { BIOMAX, CPPLUS, ESSL, MATRIX }

    public static class DevicePort
    {
        /// <summary>
        /// Used as the add form's port when the chosen manufacturer is neither CPPLUS nor BIOMAX.
        /// </summary>
        public const int Default = 4370;
    }

    /// <summary>
    /// One sort level of a grid. Priority is 1-based, and 1 is the primary sort key.
    /// </summary>
    public class MgmtColumnSortSnapshot
    {
        public string CanonicalColumnName { get; set; } = "";
        public string SortKey { get; set; } = "";
        public MgmtColumnSortDir Dir { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>Grid sort state as "column:key:Asc|Desc" entries joined by ';'.</summary>
    public static class DeviceGridSortSerializer
    {
        /// <summary>
        /// Priority is not written; the order of the entries carries it. For example, (Name, Name,
        /// Asc) followed by (IP, Ip, Desc) gives "Name:Name:Asc;IP:Ip:Desc".
        /// </summary>
        public static string Serialize(IReadOnlyList<MgmtColumnSortSnapshot> entries) =>
            string.Join(";", entries.Select(e => $"{e.CanonicalColumnName}:{e.SortKey}:{e.Dir}"));

        /// <summary>
        /// Null or empty text gives an empty list. Any part that does not split into exactly three
        /// fields, or whose direction does not parse, is dropped. Priorities are numbered after
        /// that filtering, so they stay consecutive from 1. A column name or key that contains ':'
        /// or ';' therefore cannot round-trip.
        /// </summary>
        public static List<MgmtColumnSortSnapshot> TryDeserialize(string? text) =>
            (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split(':'))
                .Where(p => p.Length == 3 && Enum.TryParse<MgmtColumnSortDir>(p[2], out _))
                .Select((p, i) => new MgmtColumnSortSnapshot { CanonicalColumnName = p[0], SortKey = p[1], Dir = Enum.Parse<MgmtColumnSortDir>(p[2]), Priority = i + 1 })
                .ToList();
    }

    public static class DeviceGridViewHelpers
    {
        /// <summary>
        /// Compares each header's text, trimmed and ignoring case, and returns the first match or
        /// null. Non-string headers are compared by their ToString text.
        /// </summary>
        public static DataGridColumn? FindColumnByCanonical(IEnumerable<DataGridColumn> columns, string canonical) =>
            columns.FirstOrDefault(c => string.Equals((c.Header ?? "").ToString()?.Trim(), canonical, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The per-user grid sort strings.</summary>
    public class DashboardSettings
    {
        /// <summary>
        /// Both strings are in DeviceGridSortSerializer's format; null means nothing has been
        /// saved.
        /// </summary>
        public string? DeviceGridSortOrder { get; set; }
        public string? FetchUsersGridSortOrder { get; set; }
    }

    /// <summary>The dashboard's settings (dashboard_settings.json in the app-data folder).</summary>
    public static class DashboardSettingsStore
    {
        /// <summary>
        /// Guards _path and _cache, so Init, Load and Save never interleave.
        /// </summary>
        private static readonly object Lock = new object();
        private static string? _path;
        private static DashboardSettings? _cache;

        /// <summary>
        /// Load and Save only touch the file after this call. The cache is dropped, so the next
        /// Load reads the file in the new folder.
        /// </summary>
        public static void Init(string appDataDir)
        {
            lock (Lock)
            {
                _path = Path.Combine(appDataDir, "dashboard_settings.json");
                _cache = null;
            }
        }

        /// <summary>
        /// The file is read at most once per Init. Later calls return the same cached object, so
        /// changes made to it by a caller are seen by every other caller before any Save.
        /// </summary>
        public static DashboardSettings Load()
        {
            lock (Lock)
            {
                if (_cache != null) return _cache;
                try
                {
                    if (_path != null && File.Exists(_path))
                        _cache = JsonConvert.DeserializeObject<DashboardSettings>(File.ReadAllText(_path));
                }
                catch (Exception ex)
                {
                    Logger.Log("[DashboardSettings] Load failed: " + ex.Message);
                    // An exception here can only come from reading or parsing an existing file, so
                    // _path is set. The unreadable file is set aside, so the next start begins
                    // from defaults.
                    CorruptFile.SetAside(_path!);
                }
                // This gives defaults when no folder is set, when the file is missing, when the
                // JSON is the literal null, or after a failed load. The defaults are cached like a
                // loaded result.
                return _cache ??= new DashboardSettings();
            }
        }

        /// <summary>
        /// The cache is replaced before the write. Load then returns these settings even when no
        /// folder is set or the write fails. Write errors are logged and not thrown.
        /// </summary>
        public static void Save(DashboardSettings settings)
        {
            lock (Lock)
            {
                _cache = settings;
                if (_path == null) return;
                try
                {
                    AtomicFileWrite.WriteAllText(_path, JsonConvert.SerializeObject(settings, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Logger.Log("[DashboardSettings] Save failed: " + ex.Message);
                }
            }
        }
    }

    /// <summary>A fetch-users grid whose sort can be set from saved entries.</summary>
    public class FetchUsersGridSort
    {
        private readonly DataGrid _grid;

        public FetchUsersGridSort(DataGrid grid) => _grid = grid;

        /// <summary>
        /// Replaces the grid's whole sort. Existing sort descriptions and column arrows are cleared
        /// first. Entries are added in Priority order, so the entry with Priority 1 becomes the
        /// primary key. Desc sorts descending and every other value sorts ascending. Arrows are set
        /// on every column whose SortMemberPath equals the key.
        /// </summary>
        public List<MgmtColumnSortSnapshot> SortColumnsNow
        {
            set
            {
                _grid.Items.SortDescriptions.Clear();
                foreach (var column in _grid.Columns)
                    column.SortDirection = null;
                foreach (var s in value.OrderBy(s => s.Priority))
                {
                    var dir = s.Dir == MgmtColumnSortDir.Desc ? ListSortDirection.Descending : ListSortDirection.Ascending;
                    _grid.Items.SortDescriptions.Add(new SortDescription(s.SortKey, dir));
                    foreach (var column in _grid.Columns.Where(c => c.SortMemberPath == s.SortKey))
                        column.SortDirection = dir;
                }
            }
        }
    }

    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Set by SignOut. IsDisposed combines it with dispatcher shutdown, so queued callbacks can
        /// return early.
        /// </summary>
        private volatile bool _disposed;
        private string _spinnerText;
        private bool _suppressDeviceSelectionEvents;
        private DeviceRow? _editingRow;
        private bool _addPanelShowsCpPlusFields;
        private bool _deviceTableMissingForBranch;
        private bool _discoveryEmptyByDesign;
        /// <summary>
        /// True while OpenSettings loads the checkbox, so ChkStartWithWindows_Changed does not
        /// write the value back.
        /// </summary>
        private bool _applyingSettings;
        private IList? _fetchUsersMachine;
        private DashboardSettings? _settings;
        private LogsTab _logsTab = LogsTab.Attendance;
        private DeviceGroupService? _deviceGroupServiceInstance;
        /// <summary>
        /// MinValue makes the first CanAttemptLogMachineRefresh check pass.
        /// </summary>
        private DateTime _lastLogMachineRefreshUtc = DateTime.MinValue;
        private const double DevicePanelWidth = 320;
        private const double MinFormHeight = 360;
        private const string SyncFailed = "Failed";
        /// <summary>
        /// The logs view adds a warning when the newest upload is older than this.
        /// </summary>
        private static readonly TimeSpan StaleLogGracePeriod = TimeSpan.FromHours(2);
        /// <summary>
        /// At most one device re-read from the logs view is started within this interval.
        /// </summary>
        private static readonly TimeSpan LogMachineRefreshSpacing = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Created on first use, with the _api and _session fields as they are at that moment.
        /// </summary>
        private DeviceGroupService _deviceGroupService => _deviceGroupServiceInstance ??= new DeviceGroupService(_api, _session);

        private int ProbeRemainingCount => _discovery.ProbeRemainingCount;

        /// <summary>
        /// The null-conditional makes a missing button compare as null, which is not false. In that
        /// case only the rows' syncing flags decide.
        /// </summary>
        private bool ManualSyncInProgress => btnSync?.IsEnabled == false || _rows.Any(r => r.IsSyncing);

        private bool IsDisposed() => _disposed || Dispatcher.HasShutdownStarted;

        // ── Session: sign out, profile, settings ────────────────────────────

        private void DoLogout() => SignOut(null);

        /// <summary>Stops this dashboard, forgets the session and opens the sign-in window with the message.</summary>
        public void SignOut(string? message)
        {
            // Marking the window disposed first lets status callbacks and refreshes that are
            // already queued return without touching the UI.
            Logger.Log($"[Dashboard] Signing out {_session.Username}" + (message == null ? "." : ": " + message));
            _disposed = true;
            // Unsubscribed before Stop, so status events from the stopping service no longer post
            // work to this window.
            _sync.StatusChanged -= OnSyncStatusChanged;
            _sync.Stop();
            _refreshTimer?.Stop();
            _spinnerTimer?.Stop();
            _appLogsTimer?.Stop();
            _discoveryCts?.Cancel();
            _logsCts?.Cancel();
            _discovery.TryCancelActiveScan();
            // The stored session, the API key and the client's session are cleared before the
            // sign-in window is built. That window reuses the same config, API, store, sync and
            // tray objects.
            _sessionStore.Clear();
            AppConfig.SessionApiKey = null;
            _api.SetSession(null);

            var login = new LoginWindow(_config, _api, _sessionStore, _sync, _tray, message);
            _tray.AttachWindow(login);
            // The window is hidden, not closed; the tray is pointed at the sign-in window instead.
            Hide();
            login.Show();
            login.Activate();
        }

        private void OpenProfile()
        {
            lblDialogTitle.Text = "Profile";
            // Falls back to the username when the display name is blank.
            lblProfileName.Text = string.IsNullOrWhiteSpace(_session.Name) ? _session.Username : _session.Name;
            lblProfileUsername.Text = _session.Username;
            lblProfileCompany.Text = _session.CompanyName;
            // A role name wins. Without one, super admins show "Super Admin" and everyone else
            // shows an empty label.
            lblProfileRole.Text = _session.RoleName ?? (_session.IsSuperAdmin ? "Super Admin" : "");
            pnlProfile.Visibility = Visibility.Visible;
            // Profile and Settings share one dialog; only Settings shows the start-with-Windows
            // checkbox.
            chkStartWithWindows.Visibility = Visibility.Collapsed;
            userDropdown.Visibility = Visibility.Visible;
        }

        private void OpenSettings()
        {
            lblDialogTitle.Text = "Settings";
            pnlProfile.Visibility = Visibility.Collapsed;
            // Setting IsChecked raises the Changed handler. The flag stops that handler from
            // rewriting the autostart setting with the value just read.
            _applyingSettings = true;
            chkStartWithWindows.IsChecked = AutoStart.IsEnabled();
            _applyingSettings = false;
            chkStartWithWindows.Visibility = Visibility.Visible;
            userDropdown.Visibility = Visibility.Visible;
        }

        private void ChkStartWithWindows_Changed(object sender, RoutedEventArgs e)
        {
            if (!_applyingSettings)
                AutoStart.Set(chkStartWithWindows.IsChecked == true);
        }

        private void BtnDialogClose_Click(object sender, RoutedEventArgs e) => userDropdown.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Splits on spaces, dots, underscores and hyphens. It takes the first letter of the first
        /// word, plus the first letter of the last word when there are two or more words. For
        /// example, "x.y_z" gives "XZ", "abc" gives "A", and null or blank input gives "?".
        /// </summary>
        private static string GetInitials(string? name)
        {
            var words = (name ?? "").Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "?";
            return (words.Length == 1 ? words[0].Substring(0, 1) : words[0].Substring(0, 1) + words[^1].Substring(0, 1)).ToUpperInvariant();
        }

        // ── Device list ─────────────────────────────────────────────────────

        private static string FriendlyError(Exception ex)
        {
            // A 403 gets a permissions message. Other failures that the auth policy classes as
            // auth failures get the suspended message.
            if (ex is ApiException api && (AuthFailurePolicy.IsAuthFailure(api.StatusCode, api.Message) || api.StatusCode == 403))
                return api.StatusCode == 403 ? "Your Crew account may not see this company's devices." : AuthFailurePolicy.SuspendedMessage;
            // Network, timeout and cancellation failures map to fixed messages. Anything else
            // shows the exception's own message.
            if (ex is HttpRequestException || ex is SocketException)
                return "Can't reach Crew. Check the internet connection.";
            if (ex is TimeoutException || ex is TaskCanceledException)
                return "Crew did not respond in time. It is retried shortly.";
            return ex.Message;
        }

        /// <summary>
        /// Drops null devices, devices with blank keys and devices deleted locally. It then keeps
        /// the first device of each key, compared trimmed and ignoring case. For example, "AB " and
        /// "ab" count as one device. GroupBy keeps first-appearance order, so the list order is
        /// preserved.
        /// </summary>
        private static Device[] DeduplicateDevices(Device[] devices) =>
            devices.Where(d => d != null && !string.IsNullOrWhiteSpace(d.DeviceKey) && !LocallyDeletedDeviceStore.IsLocallyDeleted(d.Id))
                .GroupBy(d => d.DeviceKey!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToArray();

        /// <summary>
        /// Compares trimmed and ignoring case. Devices with a blank IP never match, and a null
        /// argument matches nothing.
        /// </summary>
        private bool IsConfiguredIp(string ip) =>
            _devices.Any(d => !string.IsNullOrWhiteSpace(d.Ip) && string.Equals(d.Ip.Trim(), ip?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Status events are marshalled onto the UI thread. Only the row whose key matches the
        /// running device shows progress, preferring the stage over the message. Every other row
        /// that still shows syncing is cleared.
        /// </summary>
        private void OnSyncStatusChanged(SyncStatus status)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsDisposed()) return;
                foreach (var row in _rows.Where(r => r.Device != null))
                {
                    bool current = status.Running && string.Equals(row.Device!.DeviceKey, status.CurrentDeviceKey, StringComparison.OrdinalIgnoreCase);
                    if (current)
                    {
                        row.IsSyncing = true;
                        row.SyncProgress = status.CurrentProgress;
                        row.SyncLabel = status.CurrentStage ?? status.CurrentMessage;
                    }
                    else if (row.IsSyncing)
                    {
                        row.IsSyncing = false;
                    }
                }
                // The list reloads once per finished sync. Further events with the same LastSyncAt
                // do not trigger another reload.
                if (!status.Running && status.LastSyncAt != _lastObservedSyncAt)
                {
                    _lastObservedSyncAt = status.LastSyncAt;
                    _ = LoadDevicesAsync(force: true, allowDiscovery: false, refreshStatus: false);
                }
            }));
        }

        /// <summary>Reads and uploads one device now, with its progress in its row.</summary>
        private async Task SyncDeviceAsync(Device device)
        {
            // Without a matching row the sync still runs; only the row updates are skipped.
            var row = _rows.FirstOrDefault(r => r.Device == device);
            if (row != null)
            {
                row.IsSyncing = true;
                row.SyncProgress = 0;
                row.SyncLabel = "Connecting…";
                row.SyncError = null;
            }
            try
            {
                await _sync.SyncDeviceNowAsync(_session, device);
                // The sync can finish without throwing and still leave an error in the shared
                // status. That error is shown on the row.
                if (row != null && !string.IsNullOrWhiteSpace(_sync.Status.LastError))
                    row.SyncError = _sync.Status.LastError;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Dashboard] Sync of {device.DisplayName} failed: {ex.Message}");
                // A thrown failure marks the row unreachable, with a message that depends on the
                // device.
                row?.ApplyReachability(false, NormalizeDeviceErrorMessage(device, ex));
            }
            finally
            {
                // Runs on success and on failure, so the row never stays in the syncing state, and
                // the list is reloaded either way.
                if (row != null) row.IsSyncing = false;
                await LoadDevicesAsync(force: true, allowDiscovery: false);
            }
        }

        private void ShowEmptyDiscoveryPanel() => ApplyDeviceDiscoveryLayout();

        private void HideDeviceEmptyState() => bdDeviceEmptyState.Visibility = Visibility.Collapsed;

        private void SetEmptySummaryLine(string text)
        {
            lblEmptySummary.Text = text;
            // The line is shown only while the grid has no rows and the text is not blank.
            lblEmptySummary.Visibility = _rows.Count == 0 && !string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowEmptyDeviceHint(string text)
        {
            lblEmptyHint.Text = text;
            // Same rule as SetEmptySummaryLine: visible only with no rows and non-blank text.
            lblEmptyHint.Visibility = _rows.Count == 0 && !string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HideLinkSetupState()
        {
            // There is no link-setup view in this window.
        }

        private void RefreshDeviceRowToolbarVisibility()
        {
            // The row buttons follow DeviceRow's own notifying properties (CanSync, ShowFetchUsers).
        }

        private void SetAppView(MgmtAppView view)
        {
            // _currentPanel takes the strings "devices" and "logs".
            _currentPanel = view == MgmtAppView.Center ? "devices" : "logs";
            pnlDevices.Visibility = view == MgmtAppView.Center ? Visibility.Visible : Visibility.Collapsed;
            pnlLogs.Visibility = view == MgmtAppView.Logs ? Visibility.Visible : Visibility.Collapsed;
            // Leaving the logs view stops its one-minute redraw timer.
            if (view == MgmtAppView.Center)
                StopLogsViewAutoRefresh();
        }

        /// <summary>
        /// The walk starts at the source itself and goes up the visual tree. It returns false with
        /// null when no element of type T is found, including when the source is null.
        /// </summary>
        private static bool TryFindVisualParent<T>(DependencyObject? source, out T? found) where T : DependencyObject
        {
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T match)
                {
                    found = match;
                    return true;
                }
            }
            found = null;
            return false;
        }

        // ── Add / edit form ─────────────────────────────────────────────────

        private void BtnRowEditDevice_Click(object sender, RoutedEventArgs e)
        {
            // Handled stops the click from bubbling further up from the row's button.
            e.Handled = true;
            // The button's Tag must be a row that has a device; otherwise the click does nothing.
            if ((sender as Button)?.Tag is not DeviceRow { Device: not null } row)
                return;
            ResetDeviceSelection();
            // Set before ShowAddDevicePanel, so the panel opens in edit mode for this row.
            _editingRow = row;
            ShowAddDevicePanel("Edit Device", isNew: false);
        }

        /// <summary>Shows the fields of the chosen manufacturer and its default port.</summary>
        private void ApplyAddManufacturerFields()
        {
            // Combo items are strings. Anything else counts as "", which hides the extra fields
            // and uses the default port.
            var way = cmbAddWay.SelectedItem as string ?? "";
            _addPanelShowsCpPlusFields = way is "CPPLUS" or "BIOMAX";
            pnlAddCpPlusFields.Visibility = _addPanelShowsCpPlusFields ? Visibility.Visible : Visibility.Collapsed;
            // The port is only prefilled for a new device, so editing keeps the stored port.
            // CPPLUS gives 5005, BIOMAX gives 1433, and any other choice gives 4370.
            if (_editingRow == null)
                txtAddPort.Text = way switch { "CPPLUS" => "5005", "BIOMAX" => "1433", _ => DevicePort.Default.ToString() };
        }

        /// <summary>
        /// The database name that a new Device reports by default.
        /// </summary>
        private static string DefaultSqlDatabaseText() => new Device().EffectiveSqlDatabaseName;

        private static string SqlDatabaseNameForEdit(Device device) => device.EffectiveSqlDatabaseName;

        private void ClearAddFieldError(Control? control, TextBlock? label)
        {
            if (control != null)
            {
                // ClearValue returns the border and tooltip to their style or default values,
                // rather than setting a fixed brush.
                control.ClearValue(BorderBrushProperty);
                control.ClearValue(ToolTipProperty);
            }
            if (label != null)
            {
                label.Text = "";
                label.Visibility = Visibility.Collapsed;
            }
        }

        private void HideAddFormErrors()
        {
            ClearAddFieldError(txtAddName, lblAddNameErr);
            ClearAddFieldError(txtAddIp, lblAddIpErr);
            ClearAddFieldError(txtAddPort, lblAddPortErr);
            ClearAddFieldError(txtAddCommKey, lblAddCommKeyErr);
            ClearAddFieldError(txtAddUsername, lblAddUsernameErr);
            ClearAddFieldError(txtAddPassword, lblAddPasswordErr);
            ClearAddFieldError(txtAddCorporateId, lblAddCorporateIdErr);
            ClearAddFieldError(txtAddSqlDatabaseName, lblAddSqlDatabaseNameErr);
            // The manufacturer combo has no error label; only its border and tooltip are reset.
            ClearAddFieldError(cmbAddWay, null);
        }

        private void SetAddFieldError(Control? control, TextBlock? label, string message)
        {
            if (control != null)
            {
                // FindResource throws if no resource with this key is reachable from the window.
                control.BorderBrush = (Brush)FindResource("ErrorTextBrush");
                control.ToolTip = message;
            }
            if (label != null)
            {
                label.Text = message;
                label.Visibility = Visibility.Visible;
            }
        }

        private static bool IsValidIpAddress(string text) =>
            Regex.IsMatch(text, @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(text, out _) && text.Split('.').All(o => int.Parse(o) <= 255);

        /// <summary>
        /// The lookahead requires at least one letter, so a dotted IP is never taken as a hostname.
        /// Each label is 1 to 63 letters, digits or hyphens, and starts and ends with a letter or
        /// digit. For example, "my-host.local" passes and "-a.com" fails.
        /// </summary>
        private static bool IsValidDomainOrHostname(string text) =>
            text.Length <= 253 && Regex.IsMatch(text, @"^(?=.*[A-Za-z])([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$");

        // Crew keeps the devices per company: a device can be saved whenever a company is active.
        private bool IsDeviceGroupConfigured(Device device) => _session.CompanyId > 0;

        /// <summary>
        /// Follows the same rule as the Device overload: any active company allows the save.
        /// </summary>
        private bool IsDeviceGroupConfigured(AddDeviceRequest request) => _session.CompanyId > 0;

        private static bool IsCompanyDbKnown(int companyId) => companyId > 0;

        /// <summary>
        /// A null message makes the lifted comparison false, so null is never a not-found error.
        /// </summary>
        private static bool IsDeviceGroupNotFoundError(string message) =>
            message?.IndexOf("device group not found", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>After a save or delete in Crew, shows the device list as Crew now has it.</summary>
        private Task ReloadDeviceListAsync() => LoadDevicesAsync(force: true, allowDiscovery: false);

        // ── Fetch users (ESSL) ──────────────────────────────────────────────

        private async Task BrowseUsersForDeviceAsync(Device device)
        {
            // The cached user lists appear at once and the saved sort is reapplied. Only then is
            // the device read, and read failures are only logged.
            _currentFetchUsersDevice = device;
            lblFetchUsersTitle.Text = "Users on " + device.DisplayName;
            pnlFetchUsers.Visibility = Visibility.Visible;
            ShowFetchUsersSnapshot(device);
            RestoreFetchUsersGridSortIfAny();
            try
            {
                await _sync.SyncDeviceNowAsync(_session, device);
            }
            catch (Exception ex)
            {
                Logger.Log($"[FetchUsers] Reading {device.DisplayName} failed: {ex.Message}");
            }
            // Closing the panel or opening another device changes _currentFetchUsersDevice. A slow
            // read then does not overwrite the newer view.
            if (_currentFetchUsersDevice == device)
                ShowFetchUsersSnapshot(device);
        }

        private Task BrowseUsersSilentlyAsync()
        {
            // Applies only when the selected row supports fetching users and has a device. No
            // device read is made.
            if ((deviceGrid.SelectedItem as DeviceRow) is { SupportsFetchUsers: true, Device: { } device })
            {
                _currentFetchUsersDevice = device;
                ShowFetchUsersSnapshot(device);
            }
            return Task.CompletedTask;
        }

        /// <summary>The device's users as the last read split them: Untracked, Tracked, Exited.</summary>
        private void ShowFetchUsersSnapshot(Device device)
        {
            // The collections are bound once; later calls only refill them.
            gridFetchUsersUntracked.ItemsSource ??= _fetchUsersUntrackedRows;
            gridFetchUsersTracked.ItemsSource ??= _fetchUsersTrackedRows;
            gridFetchUsersExited.ItemsSource ??= _fetchUsersExitedRows;
            var snapshot = FetchUsersStatusStore.Get(FetchUsersStatusStore.KeyFor(device));
            // Without a saved snapshot, the untracked tab falls back to the enrolled users stored
            // for the device key. Each entry's key becomes the ID and its value the name, while
            // the tracked and exited tabs stay empty.
            var untracked = snapshot?.Untracked ?? EnrolledUserStore.Load(device.DeviceKey)
                .Select(u => new FetchUsersRowSnapshot { BiometricDeviceId = u.Key.ToString(), Name = u.Value }).ToArray();
            Fill(_fetchUsersUntrackedRows, untracked);
            Fill(_fetchUsersTrackedRows, snapshot?.Tracked);
            Fill(_fetchUsersExitedRows, snapshot?.Exited);
        }

        /// <summary>
        /// A null source just empties the target. A missing last punch time shows as "-".
        /// </summary>
        private static void Fill(ICollection<FetchedUserRow> target, IEnumerable<FetchUsersRowSnapshot>? rows)
        {
            target.Clear();
            foreach (var r in rows ?? Enumerable.Empty<FetchUsersRowSnapshot>())
                target.Add(new FetchedUserRow { Name = r.Name, BiometricDeviceId = r.BiometricDeviceId, LastPunchDisplay = r.LastPunchTime ?? "-" });
        }

        private void BtnFetchUsersClose_Click(object sender, RoutedEventArgs e)
        {
            _currentFetchUsersDevice = null;
            pnlFetchUsers.Visibility = Visibility.Collapsed;
        }

        private void BindFetchUsersGrid(List<FetchedUserRow> rows)
        {
            // Any tab key other than the tracked or exited keys fills the untracked list.
            var target = _fetchUsersActiveTab == FetchUsersTabTracked ? _fetchUsersTrackedRows
                : _fetchUsersActiveTab == FetchUsersTabExited ? _fetchUsersExitedRows
                : _fetchUsersUntrackedRows;
            target.Clear();
            foreach (var row in rows) target.Add(row);
        }

        /// <summary>Crew's employees as rows, with the cached device users Crew has no employee for.</summary>
        private IEnumerable<FetchedUserRow> MergeControllerUsersWithCache(IEnumerable<CrewEmployee> employees)
        {
            // Every employee becomes a tracked row. OperationResults is 0 for an exited employee
            // and 1 otherwise.
            var rows = employees.Select(e => new FetchedUserRow
            {
                BiometricDeviceId = e.BiometricId, Name = e.Name, Tracked = true, OperationResults = e.Exited ? 0 : 1
            }).ToList();
            // Null IDs count as "" on both sides, so an employee without an ID hides cached rows
            // without an ID.
            var mapped = new HashSet<string>(rows.Select(r => r.BiometricDeviceId ?? ""));
            rows.AddRange(_untrackedCachedRows.Where(r => !mapped.Contains(r.BiometricDeviceId ?? "")));
            return rows;
        }

        private List<FetchedUserRow> QueryExitedStaff()
        {
            // With no open device or no snapshot, the result is an empty list.
            var snapshot = _currentFetchUsersDevice == null ? null : FetchUsersStatusStore.Get(FetchUsersStatusStore.KeyFor(_currentFetchUsersDevice));
            // Unlike Fill, a missing punch time stays null here rather than showing "-".
            return (snapshot?.Exited ?? new FetchUsersRowSnapshot[0])
                .Select(r => new FetchedUserRow { BiometricDeviceId = r.BiometricDeviceId, Name = r.Name, LastPunchDisplay = r.LastPunchTime, Tracked = true })
                .ToList();
        }

        // ── Device logs ─────────────────────────────────────────────────────

        private Task OpenDeviceLogs(Device device)
        {
            // The cache is drawn at once. The device re-read runs without being awaited, and the
            // one-minute timer starts after that. The returned task is already complete.
            _currentLogsDevice = device;
            lblLogsTitle.Text = "Logs — " + device.DisplayName;
            SetAppView(MgmtAppView.Logs);
            ShowLogTable(_logsTab);
            RefreshLogsViewFromCache(StaleLogGracePeriod);
            // Passing true clears the spacing timestamp, so opening a device can start a re-read
            // unless one is already loading or a sync is running.
            _ = RefreshLogsFromMachineOrCacheAsync(StaleLogGracePeriod, CanAttemptLogMachineRefresh(clearAttemptTimestamps: true),
                CanAttemptUploadLogResyncManual(), FetchReloadRestartLocation.UidRow0);
            StartLogsViewAutoRefresh();
            return Task.CompletedTask;
        }

        private void ShowLogTable(LogsTab tab)
        {
            logsGrid.Visibility = tab == LogsTab.Attendance ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Draws the punches this PC holds for the device (all devices when none is chosen).</summary>
        private void RefreshLogsViewFromCache(TimeSpan staleAfter)
        {
            // With no chosen device, every configured device's stored logs are merged.
            var devices = _currentLogsDevice != null ? new[] { _currentLogsDevice } : _devices;
            if (_currentLogsDevice == null) lblLogsTitle.Text = "Logs — all devices";
            var results = devices.Select(BiometricAttendanceStore.LoadDeviceLogs).ToList();
            _logsAllRows = results.SelectMany(r => r.Records).Select(LogRow.From).OrderByDescending(r => r.Timestamp).ToList();
            _logsFiltered = _logsAllRows;
            _logsCurrentPage = 1;
            // Max over nullable times ignores nulls and gives null when no device has an upload
            // time.
            var lastSynced = results.Max(r => r.LastSyncedAtUtc);
            _lastLogsWarning = results.Select(r => r.WarningMessage).FirstOrDefault(w => w != null);
            // For example, an upload three hours ago exceeds the two-hour grace period, so its
            // local time is put in front of any warning.
            if (lastSynced.HasValue && DateTime.UtcNow - lastSynced.Value > staleAfter)
                _lastLogsWarning = $"Last upload {lastSynced.Value.ToLocalTime():dd-MM-yyyy HH:mm}. " + _lastLogsWarning;
            // Shows the first device's source summary, followed by the stored warning or, when
            // there is none, the last read error.
            lblLogsStatus.Text = string.Join(" ", results.Select(r => r.SourceSummary).Take(1).Append(_lastLogsWarning ?? _lastLogsApiError));
            ShowLogsPage();
        }

        private void ShowLogsPage()
        {
            // Ceiling division with at least one page. With a page size of 50, 0 rows give 1 page
            // and 51 rows give 2.
            int pages = Math.Max(1, (_logsFiltered.Count + LogsPageSize - 1) / LogsPageSize);
            // Clamping makes overshooting Prev or Next clicks, and a shrinking list, land on a
            // valid page.
            _logsCurrentPage = Math.Max(1, Math.Min(_logsCurrentPage, pages));
            logsGrid.ItemsSource = _logsFiltered.Skip((_logsCurrentPage - 1) * LogsPageSize).Take(LogsPageSize).ToList();
            lblLogsPage.Text = $"Page {_logsCurrentPage} of {pages} ({_logsFiltered.Count})";
            btnLogsPrev.IsEnabled = _logsCurrentPage > 1;
            btnLogsNext.IsEnabled = _logsCurrentPage < pages;
        }

        private void BtnLogsPrev_Click(object sender, RoutedEventArgs e)
        {
            // No bounds check here; ShowLogsPage clamps the page.
            _logsCurrentPage--;
            ShowLogsPage();
        }

        private void BtnLogsNext_Click(object sender, RoutedEventArgs e)
        {
            _logsCurrentPage++;
            ShowLogsPage();
        }

        /// <summary>Re-reads the device through SyncService (which uploads what is new), then redraws.</summary>
        private async Task RefreshLogsFromMachineOrCacheAsync(TimeSpan staleAfter, bool allowMachineRefresh, bool allowUploadLogResync,
            FetchReloadRestartLocation restartLocation)
        {
            // Captured so the redraw below can tell whether the user opened another device during
            // the read.
            var device = _currentLogsDevice;
            // A re-read needs both permissions and a chosen device; otherwise the view is only
            // redrawn from the cache.
            if (allowMachineRefresh && allowUploadLogResync && device != null)
            {
                // While set, CanAttemptLogMachineRefresh refuses a second re-read.
                _logsLoading = true;
                try
                {
                    Logger.Log($"[Logs] Re-reading {device.DisplayName} from {restartLocation}.");
                    await _sync.SyncDeviceNowAsync(_session, device);
                    _lastLogsApiError = _sync.Status.LastError;
                }
                catch (Exception ex)
                {
                    _lastLogsApiError = ex.Message;
                }
                finally
                {
                    _logsLoading = false;
                }
            }
            // Redraws only while the window lives, the logs panel is visible and the same device
            // is still shown.
            if (!IsDisposed() && pnlLogs.Visibility == Visibility.Visible && _currentLogsDevice == device)
                RefreshLogsViewFromCache(staleAfter);
        }

        /// <summary>
        /// A true result also records the attempt time. For example, attempts at 10:00, 10:01 and
        /// 10:02:30 give true, false and true.
        /// </summary>
        private bool CanAttemptLogMachineRefresh(bool clearAttemptTimestamps)
        {
            if (clearAttemptTimestamps) _lastLogMachineRefreshUtc = DateTime.MinValue;
            if (_logsLoading || DateTime.UtcNow - _lastLogMachineRefreshUtc < LogMachineRefreshSpacing) return false;
            _lastLogMachineRefreshUtc = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// A re-read is refused while the sync service reports a run in progress.
        /// </summary>
        private bool CanAttemptUploadLogResyncManual() => !_sync.Status.Running;

        private void StartLogsViewAutoRefresh()
        {
            // Created once and reused on later visits to the logs view. Each tick only redraws
            // from the cache and never reads the device.
            if (_appLogsTimer == null)
            {
                _appLogsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                _appLogsTimer.Tick += (s, e) => RefreshLogsViewFromCache(StaleLogGracePeriod);
            }
            _appLogsTimer.Start();
        }

        private void StopLogsViewAutoRefresh() => _appLogsTimer?.Stop();

        /// <summary>
        /// Rows still flagged as syncing while the service reports no run.
        /// </summary>
        private bool IsLastSyncStuckInProgress() => !_sync.Status.Running && _rows.Any(r => r.IsSyncing);

        private Task UpdateLastSyncStatusAsync(string status, string message)
        {
            // Every flagged row is cleared and labelled with the given status; the message is only
            // logged.
            foreach (var row in _rows.Where(r => r.IsSyncing))
            {
                row.IsSyncing = false;
                row.SyncLabel = status;
            }
            Logger.Log($"[Dashboard] {message}");
            return Task.CompletedTask;
        }

        // ── Grid sort (kept in _settings) ───────────────────────────────────

        private IReadOnlyList<DataGridColumn> GetVisibleDeviceGridColumnsInViewOrder() =>
            deviceGrid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();

        private static string NormalizeSortedColumnHeaderName(string header) => (header ?? "").Trim();

        /// <summary>
        /// Gives -1 when the column is not in the list.
        /// </summary>
        private static int ViewColumnOrdinalOf(IReadOnlyList<DataGridColumn> columns, DataGridColumn column) =>
            columns.ToList().IndexOf(column);

        /// <summary>
        /// Prefixes the header with the grid key. For example, "tracked" and "Name" give
        /// "tracked.Name".
        /// </summary>
        private static string FetchUsersCanonicalizeColumnHeader(string gridKey, string header) => $"{gridKey}.{header}";

        // DataGrid.Sorting fires before the columns' SortDirection changes: the sort is read once it is in place.
        private void DeviceGrid_Sorting(object sender, DataGridSortingEventArgs e) =>
            Dispatcher.InvokeAsync(() =>
            {
                DeviceGrid_ColumnSorted(sender, e);
                // The whole settings object is written after each sort change of the device grid.
                DashboardSettingsStore.Save(_settings!);
            });

        private void FetchUsersGrid_Sorting(object sender, DataGridSortingEventArgs e) =>
            Dispatcher.InvokeAsync(() =>
            {
                // Columns are read in display order. The two callbacks index into this same list,
                // and an unsorted column reports None.
                var columns = ((DataGrid)sender).Columns.OrderBy(c => c.DisplayIndex).ToList();
                ApplySortEntriesStateForFetchUsersGrid(_fetchUsersActiveTab,
                    columns.Select(c => (c.Header ?? "").ToString() ?? "").ToList(),
                    (i, _) => columns[i].SortDirection switch
                    {
                        ListSortDirection.Ascending => MgmtColumnSortDir.Asc,
                        ListSortDirection.Descending => MgmtColumnSortDir.Desc,
                        _ => MgmtColumnSortDir.None
                    },
                    (i, _) => columns[i].SortMemberPath);
                DashboardSettingsStore.Save(_settings!);
            });

        private void FetchUsersTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grids' own selection changes bubble up here too.
            if (e.OriginalSource != sender || ((TabControl)sender).SelectedItem is not TabItem { Tag: string tab })
                return;
            // The tab's Tag string becomes the active tab key that BindFetchUsersGrid and
            // FetchUsersActiveGrid use.
            _fetchUsersActiveTab = tab;
            RestoreFetchUsersGridSortIfAny();
        }

        /// <summary>
        /// Builds a new wrapper on each call around the active tab's grid. Unknown tab keys fall
        /// back to the untracked grid.
        /// </summary>
        private FetchUsersGridSort? FetchUsersActiveGrid() =>
            new FetchUsersGridSort(_fetchUsersActiveTab == FetchUsersTabTracked ? gridFetchUsersTracked
                : _fetchUsersActiveTab == FetchUsersTabExited ? gridFetchUsersExited : gridFetchUsersUntracked);
    }
}

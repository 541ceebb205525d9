/*
 * This code-behind runs the main dashboard window: it shows a device grid and a company picker,
 * using the injected config, API client, sync service, session store and tray. The constructor
 * binds the grid to an observable row collection and wires empty-state labels for the three
 * fetch-users tabs. It starts the company-selector setup without awaiting it and triggers a forced
 * device load. Devices reload on a 30-second timer and whenever the window is activated, and
 * closing the window only hides it. Company options come from a batch endpoint, or from
 * per-company lookups when that fails, and are then filtered by connector access before the picker
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using Forms = System.Windows.Forms;

namespace JalsaVia.Windows
{
    public partial class DashboardWindow : Window
    {
        private readonly AppConfig _config;
        private readonly ApiClient _api;
        private readonly SyncService _sync;
        private readonly NetworkDiscoveryService _discovery = new NetworkDiscoveryService();
        private readonly SessionStore _sessionStore;
        private readonly TrayManager _tray;
        private readonly AuthSession _session;

        private readonly ObservableCollection<DeviceRow> _rows = new ObservableCollection<DeviceRow>();
        /// <summary>
        /// Keys compare case-insensitively, so identifiers that differ only in letter case share
        /// one entry; the same holds for the two reachability maps below.
        /// </summary>
        private readonly Dictionary<string, DiscoveredDevice> _discovered = new Dictionary<string, DiscoveredDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _deviceReachability = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _deviceReachabilityErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _discoveryCts;
        private Device[] _devices = new Device[0];
        private bool _loadingDevices;
        private bool _pendingDeviceLoad;
        private bool _discovering;
        private bool _discoveryScanRun;
        /// <summary>
        /// DateTime.MinValue marks that no device load has started yet.
        /// </summary>
        private DateTime _lastDeviceLoadStarted = DateTime.MinValue;
        private DateTime? _lastObservedSyncAt;
        private Device _editDevice;
        private bool _syncAfterConnectSave;
        private bool _addDeviceBusy;

        // Logs panel state
        private bool _logsFiltersReady;
        private bool _logsLoading;
        private CancellationTokenSource _logsCts;
        private Device _currentLogsDevice;
        private Device _currentFetchUsersDevice;
        private List<LogRow> _logsAllRows = new List<LogRow>();
        private List<LogRow> _logsFiltered = new List<LogRow>();
        /// <summary>
        /// Starts at page 1, with LogsPageSize rows per page.
        /// </summary>
        private int _logsCurrentPage = 1;
        private const int LogsPageSize = 10;

        private string _lastLogsApiError = null;
        private string _lastLogsWarning = null;

        private DispatcherTimer _appLogsTimer;
        private long _appLogsFilePosition;
        private string _appLogsPath;
        /// <summary>
        /// 200 * 1024 = 204,800 bytes.
        /// </summary>
        private const int AppLogsTailBytes = 200 * 1024;

        private string _lastLogsDiag = null;

        private string _currentPanel = "devices";

        private DispatcherTimer _refreshTimer;
        private DispatcherTimer _spinnerTimer;
        private int _spinnerFrame;

        /// <summary>
        /// 30,000 ms, so the refresh timer built in the constructor ticks every 30 seconds.
        /// </summary>
        private const int DeviceRefreshIntervalMs = 30000;

        private const int MinDeviceLoadSpacingSeconds = 8;

        private const int DeviceValidationTimeoutSeconds = 12;

        /// <summary>
        /// Set to true only around the programmatic assignment of ItemsSource and SelectedValue in
        /// InitializeCompanySelectorAsync, so that span can be told apart from a selection the user
        /// makes.
        /// </summary>
        private bool _applyingCompanySelectorInitialValue;

        // Fetch users panel state
        private readonly ObservableCollection<FetchedUserRow> _fetchUsersUntrackedRows = new ObservableCollection<FetchedUserRow>();
        private readonly ObservableCollection<FetchedUserRow> _fetchUsersTrackedRows = new ObservableCollection<FetchedUserRow>();
        private readonly ObservableCollection<FetchedUserRow> _fetchUsersExitedRows = new ObservableCollection<FetchedUserRow>();
        private const string FetchUsersTabUntracked = "untracked";
        private const string FetchUsersTabTracked = "tracked";
        private const string FetchUsersTabExited = "exited";
        private string _fetchUsersActiveTab = "untracked";
        private CheckBox _chkFetchUsersSelectAll;
        private bool _updatingFetchUsersSelectAllCheckbox;

        public DashboardWindow(AppConfig config, ApiClient api, SyncService sync,
            SessionStore sessionStore, TrayManager tray, AuthSession session)
        {
            _config = config;
            _api = api;
            _sync = sync;
            _sessionStore = sessionStore;
            _tray = tray;
            _session = session;

            // InitializeComponent must run before any named control such as deviceGrid, cmbAddWay
            // or lblUserAvatar is touched, since those fields are null until it runs.
            InitializeComponent();
            App.ApplyWindowIcon(this);
            LoadHeaderLogo();
            deviceGrid.ItemsSource = _rows;
            _settings = DashboardSettingsStore.Load();
            RestoreDeviceGridSortIfAny();
            cmbAddWay.SelectionChanged += (s, e) => ApplyAddManufacturerFields();
            // Uses the session's display name when it has non-whitespace text, otherwise falls
            // back to the username.
            lblUserAvatar.Text = GetInitials(!string.IsNullOrWhiteSpace(session.Name) ? session.Name : session.Username);
            // Each fetch-users collection toggles its own empty label on every change; until the
            // first change, the labels keep whatever visibility the markup gives them.
            _fetchUsersUntrackedRows.CollectionChanged += (s, e) =>
                lblFetchUsersUntrackedEmpty.Visibility = _fetchUsersUntrackedRows.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            _fetchUsersTrackedRows.CollectionChanged += (s, e) =>
                lblFetchUsersTrackedEmpty.Visibility = _fetchUsersTrackedRows.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            _fetchUsersExitedRows.CollectionChanged += (s, e) =>
                lblFetchUsersExitedEmpty.Visibility = _fetchUsersExitedRows.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            BuildUserContextMenu();
            // Started without awaiting, so the constructor carries on while the company lookups
            // are still running.
            _ = InitializeCompanySelectorAsync();

            _sync.StatusChanged += OnSyncStatusChanged;

            // Cancelling the close and hiding instead keeps this window instance alive so it can
            // be shown again later.
            Closing += (s, e) => { e.Cancel = true; Hide(); };

            // The initial load passes refreshStatus: true, while the timer and Activated reloads
            // below pass false.
            _ = LoadDevicesAsync(refreshStatus: true, force: true);

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DeviceRefreshIntervalMs) };
            _refreshTimer.Tick += async (s, e) =>
            {
                // Ticks are skipped while the window is hidden, minimized or showing another
                // panel, so no reload runs when nobody can see the device grid.
                if (!IsVisible || WindowState == WindowState.Minimized || _currentPanel != "devices") return;
                await LoadDevicesAsync(refreshStatus: false, force: true);
            };
            _refreshTimer.Start();

            // Activated fires each time the window regains focus, so every switch back to it
            // forces a reload.
            Activated += async (s, e) =>
            {
                await LoadDevicesAsync(refreshStatus: false, force: true);
            };
        }

        private void Topbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, hence the pressed-state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        /// <summary>
        /// Hides instead of closing, matching the Closing handler set in the constructor.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) { Hide(); }

        private void BtnViewWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler instead of
                // trying to start it as an executable; a failure is only logged.
                Process.Start(new ProcessStartInfo(_config.PortalUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Log("[Dashboard] Failed to open portal.example: " + ex.Message);
            }
        }

        private void LoadHeaderLogo()
        {
            try
            {
                // Falls back to the current directory when GetDirectoryName returns null.
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                string logoPath = Path.Combine(baseDir, "Resources", "header-logo.png");
                if (!File.Exists(logoPath))
                {
                    Logger.Log("[Dashboard] Header logo not applied: " + logoPath + " does not exist.");
                    return;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not held open
                // afterwards; Freeze then makes the bitmap read-only and usable from any thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                imgHeaderLogo.Source = bitmap;
            }
            catch (Exception ex)
            {
                Logger.Log("[Dashboard] Failed to load header logo: " + ex.Message);
            }
        }

        private void BuildUserContextMenu()
        {
            // Clears any context menu so the chip relies only on the dropdown toggled in
            // BtnUserChip_Click.
            btnUserChip.ContextMenu = null;
        }

        private void BtnUserChip_Click(object sender, RoutedEventArgs e)
        {
            userMenuDropdown.Visibility = userMenuDropdown.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Marking the click handled stops it from routing further up the element tree.
            e.Handled = true;
        }

        private void UserDropdown_Click(object sender, MouseButtonEventArgs e)
        {
            // Only close when clicking the transparent overlay background itself, not
            // bubbled clicks from the dialog's own buttons.
            if (ReferenceEquals(e.OriginalSource, userDropdown))
                userDropdown.Visibility = Visibility.Collapsed;
        }

        private void UserMenuDropdown_Click(object sender, MouseButtonEventArgs e)
        {
            // Same rule as UserDropdown_Click: only a click on the overlay itself closes the menu,
            // not clicks bubbling up from its buttons.
            if (ReferenceEquals(e.OriginalSource, userMenuDropdown))
                userMenuDropdown.Visibility = Visibility.Collapsed;
        }

        private void BtnUserMenuProfile_Click(object sender, RoutedEventArgs e)
        {
            userMenuDropdown.Visibility = Visibility.Collapsed;
            OpenProfile();
        }

        private void BtnUserMenuSettings_Click(object sender, RoutedEventArgs e)
        {
            userMenuDropdown.Visibility = Visibility.Collapsed;
            OpenSettings();
        }

        private async Task InitializeCompanySelectorAsync()
        {
            // A null tenant list is treated as empty, which hides the selector.
            var tenants = _session.Tenants ?? new List<TenantMembership>();
            if (tenants.Count == 0)
            {
                cmbCompanySelector.Visibility = Visibility.Collapsed;
                return;
            }

            // The ?? fallback works because the batch builder returns null on failure or empty
            // output, while the per-company loop always returns a list, possibly empty.
            var companies = await BuildCompanyOptionsFromBatchEndpointAsync(tenants)
                           ?? await BuildCompanyOptionsFromLegacyPerTenantLoopAsync(tenants);
            // Receives the list before access filtering, so it also sees companies that are hidden
            // afterwards.
            RememberCompanyNames(tenants, companies);
            companies = await KeepCompaniesWithConnectorAccessAsync(companies);

            // With zero or one company left there is nothing to choose from, so the picker stays
            // hidden.
            if (companies.Count <= 1)
            {
                cmbCompanySelector.Visibility = Visibility.Collapsed;
                return;
            }

            // Sorts by name ignoring case, so "alpha" comes before "Beta".
            companies.Sort((a, b) =>
                string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // On the session's first selection the alphabetically first company becomes active.
            // When that differs from the current company, sync is stopped before the device rows,
            // device array and discovery flag are reset. It is restarted with the updated session,
            // so no sync runs against the old company while the lists are cleared.
            if (!_session.CompanySelectionEstablished)
            {
                var alphabeticallyFirst = companies[0];
                if (alphabeticallyFirst.CompanyId != _session.CompanyId)
                {
                    _session.ApplyActiveTenant(alphabeticallyFirst);
                    _api.SetSession(_session);
                    _sync.Stop();
                    _rows.Clear();
                    _devices = new Device[0];
                    _discoveryScanRun = false;
                    _sync.Start(_session);
                    _ = LoadDevicesAsync(refreshStatus: true, force: true);
                }

                // Marked and saved even when no switch was needed, so this defaulting runs only
                // once per stored session.
                _session.CompanySelectionEstablished = true;
                _sessionStore.Save(_session);
            }

            _applyingCompanySelectorInitialValue = true;
            cmbCompanySelector.ItemsSource = companies;
            cmbCompanySelector.SelectedValue = _session.CompanyId;
            cmbCompanySelector.Visibility = Visibility.Visible;
            _applyingCompanySelectorInitialValue = false;
        }

        // Fast path: one batch call for all tenants. Returns null when the call fails or
        // yields nothing usable, so startup falls back to the per-tenant loop below.
        private async Task<List<CompanyOption>> BuildCompanyOptionsFromBatchEndpointAsync(List<TenantMembership> tenants)
        {
            // Keeps only positive tenant ids, each once; if none remain the method returns null
            // and the fallback loop runs.
            var distinctTenantIds = tenants
                .Select(t => t.TenantId)
                .Where(id => id > 0)
                .Distinct()
                .ToArray();
            if (distinctTenantIds.Length == 0) return null;

            List<TenantCompanyEntry> batchResults;
            try
            {
                batchResults = await _api.GetCompaniesByTenantsAsync(distinctTenantIds);
            }
            catch
            {
                // Any exception from the batch call returns null, which hands the work to the
                // per-company loop.
                return null; // let fallback run
            }
            if (batchResults == null || batchResults.Count == 0) return null;

            // GroupBy with First keeps one membership per tenant id, so duplicate memberships
            // cannot make ToDictionary throw on a repeated key.
            var tenantsByTenantId = tenants
                .Where(t => t.TenantId > 0)
                .GroupBy(t => t.TenantId)
                .ToDictionary(g => g.Key, g => g.First());

            var options = new List<CompanyOption>();
            foreach (var entry in batchResults)
            {
                // Entries without a positive company id are dropped silently; entries whose tenant
                // is not in this session are logged and dropped.
                if (entry.CompanyId <= 0) continue;
                if (!tenantsByTenantId.TryGetValue(entry.TenantId, out var membership))
                {
                    Logger.Log(
                        $"[Dashboard] Skipping company \"{entry.CompanyName}\" (id={entry.CompanyId}): " +
                        $"tenantId={entry.TenantId} not found among this session's tenants.");
                    continue;
                }
                // A blank company name becomes a placeholder, e.g. company id 42 shows as "Company
                // #42".
                options.Add(new CompanyOption
                {
                    TenantId = entry.TenantId,
                    CompanyId = entry.CompanyId,
                    UserId = membership.UserId,
                    EmployeeId = membership.EmployeeId,
                    Name = string.IsNullOrWhiteSpace(entry.CompanyName)
                        ? $"Company #{entry.CompanyId}"
                        : entry.CompanyName.Trim()
                });
            }
            // An empty result is turned into null so the caller's fallback still runs.
            return options.Count == 0 ? null : options;
        }

        // Fallback when the batch call isn't usable: one name lookup per company.
        private async Task<List<CompanyOption>> BuildCompanyOptionsFromLegacyPerTenantLoopAsync(List<TenantMembership> tenants)
        {
            // Deduplicates by CompanyId, unlike the batch path, which deduplicates by TenantId;
            // memberships with a non-positive CompanyId are left out.
            var uniqueTenants = tenants
                .Where(t => t.CompanyId > 0)
                .GroupBy(t => t.CompanyId)
                .Select(g => g.First())
                .ToList();

            var options = new List<CompanyOption>();
            foreach (var tenant in uniqueTenants)
            {
                string name = null;
                try
                {
                    // Lookups run one after another, one request per company, and any failure is
                    // swallowed.
                    name = await _api.GetCompanyNameAsync(tenant.CompanyId, tenant.TenantId);
                }
                catch
                {
                    // Fall back to whatever the login response gave us.
                }

                // Name precedence: the name from the lookup, as returned; then the trimmed name
                // from the login membership; then "Company #" plus the id.
                options.Add(new CompanyOption
                {
                    TenantId = tenant.TenantId,
                    CompanyId = tenant.CompanyId,
                    UserId = tenant.UserId,
                    EmployeeId = tenant.EmployeeId,
                    Name = !string.IsNullOrWhiteSpace(name)
                        ? name
                        : (!string.IsNullOrWhiteSpace(tenant.CompanyName)
                            ? tenant.CompanyName.Trim()
                            : $"Company #{tenant.CompanyId}")
                });
            }
            return options;
        }

        // Hides companies whose role check says the connector can't be used there; the
        // active company and companies without a role payload stay in the picker.
        private async Task<List<CompanyOption>> KeepCompaniesWithConnectorAccessAsync(List<CompanyOption> options)
        {
            // Role checks run concurrently through Task.WhenAll. The active company skips the
            // request and is always kept, and a null payload counts as allowed.
            var results = await Task.WhenAll(options.Select(async o =>
            {
                if (o.CompanyId == _session.CompanyId)
                    return (o, allowed: true);
                var payload = await _api.GetCompanyRoleAsync(o.CompanyId, CancellationToken.None, o.TenantId);
                return (o, allowed: payload == null || ConnectorAccess.CanUseConnector(payload));
            }).ToArray());

            // Each hidden company is logged individually, with its id, before the kept ones are
            // returned.
            foreach (var (hidden, _) in results.Where(r => !r.allowed))
            {
                Logger.Log(
                    $"[Dashboard] Hiding company {hidden.CompanyId} from the picker: no Super Admin or Attendance write access there.");
            }

            // Task.WhenAll returns results in input order, so kept companies stay in their
            // original order; the caller sorts them afterwards.
            return results.Where(r => r.allowed).Select(r => r.o).ToList();
        }
    }
}

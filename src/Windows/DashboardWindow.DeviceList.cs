/*
 * Manages the dashboard's device list: configured devices come from the API for the active
 * company, and a per-company cache is used when the request fails. Each device is probed for
 * network reachability and merged with devices found by local network discovery, and the bound row
 * collection is then rebuilt. LoadDevicesAsync is the main entry point and is guarded by
 * _loadingDevices and _pendingDeviceLoad. Discovered devices live in _discovered, keyed by IP, and
 * reachability results and error texts are stored by DeviceKey, falling back to IP. A date file
 * and a JSON cache limit live scans to once per calendar day, and the panel helpers re-dispatch
 * themselves to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using static JalsaVia.Services.DeviceErrorMessages;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace JalsaVia.Windows
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Copies each selector option's name onto every membership with the same CompanyId and
        /// saves the session only if a name actually changed. Options with blank names or names
        /// starting with "Company #" are skipped, so those names never overwrite a stored one.
        /// </summary>
        private void RememberCompanyNames(List<TenantMembership> tenants, List<CompanyOption> options)
        {
            var changed = false;
            foreach (var option in options)
            {
                if (string.IsNullOrWhiteSpace(option.Name) || option.Name.StartsWith("Company #", StringComparison.Ordinal))
                    continue;

                foreach (var tenant in tenants.Where(t => t.CompanyId == option.CompanyId))
                {
                    if (!string.Equals(tenant.CompanyName, option.Name, StringComparison.Ordinal))
                    {
                        tenant.CompanyName = option.Name;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                // A save failure is only logged, and the in-memory names stay updated for this
                // run.
                try { _sessionStore.Save(_session); }
                catch (Exception ex) { Logger.Log("[Dashboard] Could not save company names: " + ex.Message); }
            }
        }

        private async void CmbCompanySelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While this flag is set the handler does nothing, so a selection made in that state
            // never switches tenants.
            if (_applyingCompanySelectorInitialValue)
                return;

            // Reselecting the current company, or an item that is not a CompanyOption, does
            // nothing and avoids a needless reload.
            if (!(cmbCompanySelector.SelectedItem is CompanyOption option) || option.CompanyId == _session.CompanyId)
                return;

            // The session is switched, persisted and handed to the API client before any load, so
            // the device request below already uses the new CompanyId.
            _session.ApplyActiveTenant(option);
            _session.CompanySelectionEstablished = true;
            _sessionStore.Save(_session);
            _api.SetSession(_session);

            // Clearing _devices makes the next load treat the list as empty, which allows
            // discovery again. Resetting _discoveryScanRun lets a scan run for the new company.
            // The sync service is restarted with the updated session.
            _sync.Stop();
            _rows.Clear();
            _devices = new Device[0];
            _discoveryScanRun = false;
            _sync.Start(_session);

            // force skips the spacing check and, if a load is already running, queues a follow-up
            // load.
            await LoadDevicesAsync(force: true);
        }

        private void BtnUserMenuLogout_Click(object sender, RoutedEventArgs e)
        {
            userMenuDropdown.Visibility = Visibility.Collapsed;
            DoLogout();
        }

        /// <summary>
        /// Fetches devices for the current company and applies them. On failure it falls back to
        /// the cache, discovery results or an error panel. allowDiscovery permits a scan only when
        /// no configured devices are known, and refreshStatus controls whether reachability is
        /// probed.
        /// </summary>
        private async Task LoadDevicesAsync(bool force = false, bool allowDiscovery = true, bool refreshStatus = true)
        {
            // Only one load runs at a time. A forced call made during a load sets
            // _pendingDeviceLoad so the finally block starts one more load, while unforced calls
            // are dropped.
            if (_loadingDevices)
            {
                if (force)
                    _pendingDeviceLoad = true;
                return;
            }

            // Throttles unforced loads. For example, if MinDeviceLoadSpacingSeconds were 10 and
            // the last load began 4 seconds ago, the call returns without loading.
            if (!force && _lastDeviceLoadStarted != DateTime.MinValue &&
                DateTime.Now - _lastDeviceLoadStarted < TimeSpan.FromSeconds(MinDeviceLoadSpacingSeconds))
            {
                return;
            }

            _lastDeviceLoadStarted = DateTime.Now;
            _loadingDevices = true;
            // Once _devices has entries, loads only refresh them and never start or resume
            // discovery.
            var allowDiscoveryFromLoad = allowDiscovery && _devices.Length == 0;
            // If a scan already ran today, the cached discovered devices are used instead. Marking
            // _discoveryScanRun keeps this load from starting another scan.
            if (allowDiscoveryFromLoad && !_discoveryScanRun && WasScanDoneToday())
            {
                _discoveryScanRun = true;
                LoadCachedDiscoveredDevices();
            }

            if (_rows.Count == 0 && allowDiscoveryFromLoad)
                SetDiscovery("Connecting", "Please wait…", false);

            try
            {
                var devices = await _api.GetDevicesAsync(_session.CompanyId);
                // The window may close during the await, so nothing is applied after that.
                if (IsDisposed()) return;

                await ApplyApiDevicesAsync(devices, allowDiscoveryFromLoad, refreshStatus);
                // A live scan starts only when the API returned no devices and neither a scan nor
                // today's cache has been used. The current discovered list is cleared only when no
                // rows are shown.
                if (allowDiscoveryFromLoad && !_discoveryScanRun && _devices.Length == 0)
                    StartDiscovery(resetCurrentScan: _rows.Count == 0);
            }
            catch (Exception ex)
            {
                Logger.Log("[Dashboard] LoadDevices failed: " + ex.Message);
                // The fallbacks are tried in order. First come cached configured devices, used
                // only when none are loaded. Next are rows rebuilt from earlier discovery, then an
                // error message when nothing is shown, then a scan. Cached devices are still
                // probed, because refreshStatus keeps its default here.
                var cachedDevices = DeviceCacheStore.Load(_session.CompanyId);
                if (_devices.Length == 0 && cachedDevices.Length > 0)
                {
                    await ApplyApiDevicesAsync(cachedDevices, allowDiscoveryFromLoad);
                    HideDiscoveryPanel();
                    return;
                }
                if (_discoveryScanRun)
                {
                    RebuildRows();
                    HideDiscoveryPanel();
                    return;
                }
                // The error replaces the panel only when the list is empty, so rows already shown
                // stay visible. The message is cut to 160 characters.
                if (_rows.Count == 0)
                    SetDiscovery("Error", TruncateMsg(FriendlyError(ex), 160), isError: true);

                if (_devices.Length == 0 && allowDiscoveryFromLoad && !_discoveryScanRun)
                    StartDiscovery(resetCurrentScan: _rows.Count == 0);
            }
            finally
            {
                // The flag is cleared on every exit path, including the early returns in catch.
                // The queued reload is started without being awaited, and it keeps the caller's
                // allowDiscovery.
                _loadingDevices = false;
                if (_pendingDeviceLoad && !IsDisposed())
                {
                    _pendingDeviceLoad = false;
                    _ = LoadDevicesAsync(force: true, allowDiscovery: allowDiscovery);
                }
            }
        }

        /// <summary>
        /// Order matters here. Probe results are merged into _deviceReachability before
        /// RebuildRows, so rows created without an explicit reachability map still pick up the
        /// fresh state from that store.
        /// </summary>
        private async Task ApplyApiDevicesAsync(Device[] devices, bool showDiscoveryWhenEmpty = true, bool refreshStatus = true)
        {
            _devices = DeduplicateDevices(devices ?? new Device[0]);
            if (refreshStatus)
                UpdateDeviceReachability(await ProbeConfiguredDeviceReachabilityAsync(_devices));
            RemoveDiscoveredAlreadyConfigured();
            RebuildRows();
            // The panel is hidden when rows exist, when the caller does not want it for an empty
            // list, or when a scan has already run and is no longer in progress. Otherwise the
            // "discovering" message is shown.
            if (_rows.Count > 0)
            {
                HideDiscoveryPanel();
            }
            else if (!showDiscoveryWhenEmpty)
            {
                HideDiscoveryPanel();
            }
            else if (_discoveryScanRun && !_discovering)
            {
                HideDiscoveryPanel();
            }
            else
            {
                SetDiscovery("Discovering Devices…", "Scanning network for biometric devices…", isError: false);
            }
        }

        private void RemoveDiscoveredAlreadyConfigured()
        {
            // If a discovered device now matches a configured device row, remove it from
            // the discovered list so the user doesn't see a duplicate row alongside the device.
            var configuredIps = new HashSet<string>(
                _devices.Where(d => !string.IsNullOrWhiteSpace(d.Ip)).Select(d => d.Ip.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary would throw. Configured IPs are trimmed and compared case-insensitively.
            foreach (var ip in _discovered.Keys.ToArray())
                if (configuredIps.Contains(ip)) _discovered.Remove(ip);
        }

        /// <summary>
        /// Rows are rebuilt from scratch on each call. Only rows that are currently syncing are
        /// reused, so their in-progress state survives. Every other row is recreated with the known
        /// reachability and error.
        /// </summary>
        private void RebuildRows(IDictionary<string, bool> reachability = null)
        {
            // 1. Index existing rows by key so we can reuse them
            var existing = _rows
                .Where(r => r.IsSyncing && r.Device != null)
                .ToDictionary(r => r.Device.DeviceKey, r => r, StringComparer.OrdinalIgnoreCase);

            _rows.Clear();

            // 2. Re-add device rows (reuse existing ViewModel if still present)
            foreach (var d in _devices)
            {
                // A reused row gets the fresh Device object but keeps its own displayed state.
                if (existing.TryGetValue(d.DeviceKey, out var row))
                {
                    row.Device = d;
                    _rows.Add(row);
                }
                else
                {
                    bool? knownReachability = GetKnownDeviceReachability(d, reachability);
                    string knownReachabilityError = GetKnownDeviceReachabilityError(d);
                    _rows.Add(DeviceRow.FromDevice(d, knownReachability, knownReachabilityError));
                }
            }

            // 3. Append discovered (not-yet-configured) devices
            foreach (var d in _discovered.Values.OrderBy(d => d.Ip))
            {
                // Skips any discovered IP that also belongs to a configured device, so no device
                // appears twice.
                if (IsConfiguredIp(d.Ip)) continue;
                _rows.Add(DeviceRow.FromDiscovered(d));
            }
        }

        /// <summary>
        /// Looks first in the freshly probed map passed in, then in the stored results. Devices
        /// that are never probed (no IP, or TIMEMACHINE or BIOMAX) get null, shown as unknown. A
        /// probeable device with no result yet gets false.
        /// </summary>
        private bool? GetKnownDeviceReachability(Device device, IDictionary<string, bool> reachability = null)
        {
            var key = GetDeviceReachabilityKey(device);
            if (!string.IsNullOrWhiteSpace(key))
            {
                if (reachability != null && reachability.TryGetValue(key, out var probedReachability))
                    return probedReachability;

                if (_deviceReachability.TryGetValue(key, out var cachedReachability))
                    return cachedReachability;
            }

            if (!ShouldProbeDeviceReachability(device))
                return null;

            return false;
        }

        /// <summary>
        /// Merges results into the stored map. Keys missing from this result keep their earlier
        /// value.
        /// </summary>
        private void UpdateDeviceReachability(IDictionary<string, bool> reachability)
        {
            if (reachability == null)
                return;

            foreach (var item in reachability)
            {
                if (!string.IsNullOrWhiteSpace(item.Key))
                    _deviceReachability[item.Key] = item.Value;
            }
        }

        private string GetKnownDeviceReachabilityError(Device device)
        {
            var key = GetDeviceReachabilityKey(device);
            return !string.IsNullOrWhiteSpace(key) && _deviceReachabilityErrors.TryGetValue(key, out var error)
                ? error
                : null;
        }

        /// <summary>
        /// Records one device's result and updates its row in place, without a rebuild. An
        /// unreachable result stores a normalized message, a reachable one clears it, and devices
        /// with neither key nor IP are ignored.
        /// </summary>
        private void SetDeviceReachability(Device device, bool reachable, string errorMessage = null)
        {
            var key = GetDeviceReachabilityKey(device);
            if (string.IsNullOrWhiteSpace(key))
                return;
            if (!string.IsNullOrWhiteSpace(key))
                _deviceReachability[key] = reachable;
            if (reachable)
                _deviceReachabilityErrors.Remove(key);
            else
                _deviceReachabilityErrors[key] = NormalizeDeviceErrorMessage(device, errorMessage);

            // The row is matched by the same key rule, ignoring case. Discovered rows have no
            // Device, so their key is null and never matches.
            var row = _rows.FirstOrDefault(r => string.Equals(GetDeviceReachabilityKey(r.Device), key, StringComparison.OrdinalIgnoreCase));
            row?.ApplyReachability(reachable, GetKnownDeviceReachabilityError(device));
        }

        /// <summary>
        /// The trimmed DeviceKey is preferred, with the trimmed IP as fallback. A null result means
        /// the device cannot be tracked, and callers skip it.
        /// </summary>
        private static string GetDeviceReachabilityKey(Device device)
        {
            if (!string.IsNullOrWhiteSpace(device?.DeviceKey))
                return device.DeviceKey.Trim();

            return string.IsNullOrWhiteSpace(device?.Ip) ? null : device.Ip.Trim();
        }

        /// <summary>
        /// Probes all eligible devices concurrently, each with its own
        /// DeviceValidationTimeoutSeconds token, so the total wait is close to the slowest probe
        /// rather than the sum. The error texts are updated here, while the reachability map is
        /// returned for the caller to merge.
        /// </summary>
        private async Task<IDictionary<string, bool>> ProbeConfiguredDeviceReachabilityAsync(Device[] devices)
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var candidates = (devices ?? new Device[0])
                .Where(ShouldProbeDeviceReachability)
                .ToArray();
            if (candidates.Length == 0)
                return result;

            // Each probe catches its own exceptions, including the InvalidOperationException
            // thrown for an unreachable port. That way every device gets a result with a
            // normalized message.
            var probeResults = await Task.WhenAll(candidates.Select(async device =>
            {
                bool reachable = false;
                string errorMessage = null;
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DeviceValidationTimeoutSeconds)))
                    {
                        reachable = await ProbeSingleDeviceReachabilityAsync(device, cts.Token);
                        if (!reachable)
                            errorMessage = BuildDeviceUnavailableMessage(device);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("[Dashboard] Device reachability failed for " + device.DisplayName + ": " + ex.Message);
                    reachable = false;
                    errorMessage = NormalizeDeviceErrorMessage(device, ex);
                }

                return new { Device = device, Key = GetDeviceReachabilityKey(device), Reachable = reachable, ErrorMessage = errorMessage };
            }));

            // Results are applied after all probes finish. If two devices share a key, the later
            // one in array order wins.
            foreach (var item in probeResults)
            {
                if (!string.IsNullOrWhiteSpace(item.Key))
                {
                    result[item.Key] = item.Reachable;
                    if (item.Reachable)
                        _deviceReachabilityErrors.Remove(item.Key);
                    else
                        _deviceReachabilityErrors[item.Key] = NormalizeDeviceErrorMessage(item.Device, item.ErrorMessage);
                }
            }

            return result;
        }

        /// <summary>
        /// Only devices with an IP whose way is neither TIMEMACHINE nor BIOMAX are probed. The
        /// others count as reachable for actions and unknown in rows.
        /// </summary>
        private static bool ShouldProbeDeviceReachability(Device device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Ip))
                return false;

            var way = device.NormalizedWay;
            return !string.Equals(way, "TIMEMACHINE", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(way, "BIOMAX", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true on success and throws instead of returning false on failure, so the
        /// callers' catch blocks build the error message.
        /// </summary>
        private static async Task<bool> ProbeSingleDeviceReachabilityAsync(Device device, CancellationToken ct)
        {
            if (!ShouldProbeDeviceReachability(device))
                return true;

            // Matrix devices can expose a web port separately from the SDK/data port.
            // Treat either reachable port as a light connectivity preflight.
            if (string.Equals(device.NormalizedWay, "MATRIX", StringComparison.OrdinalIgnoreCase))
            {
                // Port 80 is tried before EffectivePort. The two attempts run one after the other
                // under the same token, so together they share one timeout.
                var canReachMatrixWeb = await NetworkDiscoveryService.CanReachDevicePortAsync(device.Ip, 80, ct);
                if (canReachMatrixWeb)
                    return true;

                var canReachMatrixPort = await NetworkDiscoveryService.CanReachDevicePortAsync(device.Ip, device.EffectivePort, ct);
                if (canReachMatrixPort)
                    return true;

                throw new InvalidOperationException(BuildDeviceUnavailableMessage(device));
            }

            var canReach = await NetworkDiscoveryService.CanReachDevicePortAsync(device.Ip, device.EffectivePort, ct);
            if (canReach)
                return true;

            throw new InvalidOperationException(BuildDeviceUnavailableMessage(device));
        }

        // Network discovery

        private void StartDiscovery(bool resetCurrentScan = false)
        {
            // A second start while a scan is running is ignored. _discoveryScanRun is set at once
            // so that loads made during the scan do not start another one.
            if (_discovering) return;
            _discoveryScanRun = true;
            if (resetCurrentScan)
            {
                _discovered.Clear();
                RebuildRows();
            }
            // The full-screen status and spinner appear only when there is nothing else to show.
            if (_rows.Count == 0)
            {
                SetDiscovery("Discovering Devices…", "Scanning local network for biometric devices…", isError: false);
                // Start spinner so it's visibly animated
                StartSpinner();
            }
            // The scan is not awaited, so this method returns immediately and found devices arrive
            // through OnDiscoveredDevice.
            _ = StartDeviceDiscoveryAsync();
            ApplyDeviceDiscoveryLayout();
        }

        private void StopDiscovery()
        {
            // Cancels the scan token and clears the flag at once, without waiting for the scan to
            // wind down.
            _discoveryCts?.Cancel();
            _discovering = false;
            StopSpinner();
            ApplyDeviceDiscoveryLayout();
        }

        private static string GetLastScanDatePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ExampleVendor", "JalsaVia", "last_scan_date.txt");
        }

        private static string GetDiscoveredDevicesCachePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ExampleVendor", "JalsaVia", "discovered_devices_cache.json");
        }

        /// <summary>
        /// Compares the stored text with today's local date formatted as yyyy-MM-dd. A missing file
        /// or any read error counts as "not done", so a scan is allowed.
        /// </summary>
        private static bool WasScanDoneToday()
        {
            try
            {
                var path = GetLastScanDatePath();
                if (!File.Exists(path)) return false;
                return File.ReadAllText(path).Trim() == DateTime.Today.ToString("yyyy-MM-dd");
            }
            catch { return false; }
        }

        /// <summary>
        /// Errors are ignored. The only effect is that a scan may run again on a later load the
        /// same day.
        /// </summary>
        private static void SaveScanDate()
        {
            try
            {
                var path = GetLastScanDatePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
                File.WriteAllText(path, DateTime.Today.ToString("yyyy-MM-dd"));
            }
            catch { }
        }

        /// <summary>
        /// The JSON is parsed before _discovered is cleared, so an unreadable file leaves the
        /// current list untouched. Null entries and blank IPs are skipped, and keys are trimmed.
        /// </summary>
        private void LoadCachedDiscoveredDevices()
        {
            try
            {
                var path = GetDiscoveredDevicesCachePath();
                if (!File.Exists(path))
                    return;

                var json = File.ReadAllText(path);
                var cached = JsonConvert.DeserializeObject<DiscoveredDevice[]>(json) ?? new DiscoveredDevice[0];
                _discovered.Clear();
                foreach (var device in cached)
                {
                    if (device == null || string.IsNullOrWhiteSpace(device.Ip))
                        continue;
                    _discovered[device.Ip.Trim()] = device;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Discovery] Load daily cache failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Devices are written sorted by IP, so the file content does not depend on the order they
        /// were found in.
        /// </summary>
        private void SaveCachedDiscoveredDevices()
        {
            try
            {
                var path = GetDiscoveredDevicesCachePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
                var devices = _discovered.Values
                    .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Ip))
                    .OrderBy(d => d.Ip)
                    .ToArray();
                File.WriteAllText(path, JsonConvert.SerializeObject(devices, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("[Discovery] Save daily cache failed: " + ex.Message);
            }
        }

        /// <summary>
        /// May be called from a non-UI thread. Invalid input and a disposed window are filtered
        /// first, and all changes to _discovered and the rows happen on the dispatcher thread.
        /// </summary>
        private void OnDiscoveredDevice(DiscoveredDevice device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Ip))
                return;
            if (IsDisposed())
            {
                Logger.Log("[Discovery] OnDiscoveredDevice(" + device.Ip + ") ignored: window disposed.");
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsConfiguredIp(device.Ip))
                {
                    Logger.Log("[Discovery] " + device.Ip + " skipped: already a configured device.");
                    return;
                }
                // A known IP still triggers a rebuild, so a device loaded from the cache without a
                // row gets one.
                if (_discovered.ContainsKey(device.Ip))
                {
                    Logger.Log("[Discovery] " + device.Ip + " already in discovered list; ensuring row is present.");
                    // Device object may have been cached without a row - re-run RebuildRows
                    // so a row appears.
                    RebuildRows();
                    ApplyDeviceDiscoveryLayout();
                    return;
                }
                _discovered[device.Ip] = device;
                Logger.Log($"[Discovery] {device.Ip} added to discovered list (count now {_discovered.Count}).");
                RebuildRows();
                ApplyDeviceDiscoveryLayout();
            }));
        }

        /// <summary>
        /// When called off the UI thread it re-dispatches itself. Error mode uses the error brush
        /// for both text lines and the status line.
        /// </summary>
        private void SetDiscovery(string label, string status, bool isError, bool showScanButton = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetDiscovery(label, status, isError, showScanButton)));
                return;
            }
            pnlDiscovery.Visibility = Visibility.Visible;
            lblConnStatus.Text = label;
            lblDiscStatus.Text = status;
            var fg = isError ? (Brush)FindResource("ErrorTextBrush") : (Brush)FindResource("InfoTextBrush");
            lblConnStatus.Foreground = fg;
            lblDiscStatus.Foreground = isError ? (Brush)FindResource("ErrorTextBrush") : (Brush)FindResource("DashMutedBrush");
            // Non-error mode uses a fixed RGB brush for the status line instead of a resource.
            bdDiscoveryStatusLine.Background = isError ? (Brush)FindResource("ErrorTextBrush") : new SolidColorBrush(Color.FromRgb(34, 197, 94));
            bdDiscoveryStatusLine.Visibility = Visibility.Visible;
            pnlDiscovery.Background = Brushes.White;
            if (pnlDevices != null) pnlDevices.Visibility = Visibility.Visible;
            ApplyDeviceDiscoveryLayout();
            UpdateDeviceToolbarState();
        }

        private void HideDiscoveryPanel()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HideDiscoveryPanel));
                return;
            }
            pnlDiscovery.Visibility = Visibility.Collapsed;
            StopSpinner();
            ApplyDeviceDiscoveryLayout();
            UpdateDeviceToolbarState();
        }

        private void ApplyDeviceDiscoveryLayout()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyDeviceDiscoveryLayout));
                return;
            }

            // A full discovery means a scan is running with no rows. In that case the panel is
            // forced visible and the Sync and Add buttons are hidden.
            var fullDiscovery = IsFullDiscoveryScan();

            if (fullDiscovery)
                pnlDiscovery.Visibility = Visibility.Visible;
            bdDeviceGrid.Visibility = _rows.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The empty state shows only when there are no rows, no scan is running and the panel
            // is hidden, so it never overlaps the discovery panel.
            bdDeviceEmptyState.Visibility = _rows.Count == 0 && !_discovering && pnlDiscovery.Visibility != Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;

            btnSync.Visibility = fullDiscovery ? Visibility.Collapsed : Visibility.Visible;
            btnAddDevice.Visibility = fullDiscovery ? Visibility.Collapsed : Visibility.Visible;
            btnViewWeb.Visibility = Visibility.Visible;
            userChipContainer.Visibility = Visibility.Visible;
        }

        private bool IsFullDiscoveryScan()
        {
            return _discovering && _rows.Count == 0;
        }

        private void StartSpinner()
        {
            // The timer and its Tick handler are created once, so repeated starts never add extra
            // handlers. With 4 frames at 120 ms each, one full turn takes 480 ms. _spinnerFrame is
            // never reset, so after a stop the spinner resumes where it left off.
            if (_spinnerTimer == null)
            {
                _spinnerTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                _spinnerTimer.Tick += (s, e) =>
                {
                    string[] frames = { "|", "/", "—", "\\" };
                    lblSpinner.Text = frames[_spinnerFrame++ % frames.Length];
                };
            }
            lblSpinner.Visibility = Visibility.Visible;
            _spinnerTimer.Start();
        }

        private void StopSpinner()
        {
            _spinnerTimer?.Stop();
            lblSpinner.Visibility = Visibility.Collapsed;
        }

        // Sync

        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the finally block, so syncs cannot overlap. After
            // the sync comes a forced reload, then StartDiscovery, which returns at once if a scan
            // is already running. Errors are only logged.
            btnSync.IsEnabled = false;
            try
            {
                await _sync.SyncNowAsync(_session);
                await LoadDevicesAsync(force: true);
                StartDiscovery();
            }
            catch (Exception ex)
            {
                Logger.Log("[Dashboard] Sync failed: " + ex.Message);
            }
            finally { btnSync.IsEnabled = true; }
        }

        /// <summary>
        /// Checks reachability just before an action. Devices that are never probed are allowed
        /// straight away. Otherwise one probe runs with the validation timeout, the outcome is
        /// recorded on the row, and false is returned together with a stored message.
        /// </summary>
        private async Task<bool> EnsureDeviceReachableForActionAsync(Device device)
        {
            if (!ShouldProbeDeviceReachability(device))
                return true;

            string errorMessage = null;
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DeviceValidationTimeoutSeconds)))
                {
                    var reachable = await ProbeSingleDeviceReachabilityAsync(device, cts.Token);
                    SetDeviceReachability(device, reachable);
                    if (reachable)
                        return true;

                    errorMessage = BuildDeviceUnavailableMessage(device);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Dashboard] Device action blocked for " + device.DisplayName + ": " + ex.Message);
                // The exception is turned into the message that the final SetDeviceReachability
                // stores for the row.
                errorMessage = NormalizeDeviceErrorMessage(device, ex);
            }

            SetDeviceReachability(device, false, errorMessage);
            return false;
        }

    }
}

/*
 * Runs the device side of the dashboard. It scans the network for devices and shows the spinner,
 * summary line and error text while a scan runs. It drives the add/edit device form, checking
 * every field and then saving or deleting through the device group service. It also loads the
 * fetch-users tabs from the local cache first and then from the controller, opens the logs view,
 * and saves or restores grid sort orders in settings. The methods share `_session`, `_rows`,
 * `_discovering`, `_editingRow` and `_settings`. A successful save or delete always reloads the
 * device list, closes the panel and then starts a new discovery scan, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Newtonsoft.Json;
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using static JalsaVia.Services.DeviceErrorMessages;

namespace JalsaVia.Windows
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Maps each manufacturer label in the form (Item1) to the way code that gets stored
        /// (Item2). `BtnAddSave_Click` looks a label up here and uses the raw text if there is no
        /// match, so "CP PLUS / REALTIME" becomes "CPPLUS".
        /// </summary>
        private static readonly Tuple<string, string>[] WayOptions =
        {
            Tuple.Create("BIOMAX", "BIOMAX"),
            Tuple.Create("CP PLUS / REALTIME", "CPPLUS"),
            Tuple.Create("ESSL", "ESSL"),
            Tuple.Create("MATRIX", "MATRIX"),
        };

        private static readonly TimeSpan ManualSyncUiWatchdog = TimeSpan.FromMinutes(4);

        /// <summary>
        /// Runs one network scan at a time and passes each found device to `OnDiscoveredDevice`.
        /// When the scan ends it always unlocks and redraws the UI, but it caches the results only
        /// if the scan finished or failed, not if it was cancelled.
        /// </summary>
        private async Task StartDeviceDiscoveryAsync()
        {
            // A second call while this window or the discovery service is still scanning returns
            // here and does nothing. Calls made before a session exists are ignored the same way.
            if (_session == null || _discovering || _discovery.IsScanning) return;

            // The flag is set before the first await, so a call that comes in again during the
            // scan stops at the guard above.
            _discovering = true;
            // Cancels any earlier scan and swaps in a new token source. The old source is disposed
            // only after it is replaced, and the token is read once for this scan.
            _discovery.TryCancelActiveScan();
            _discoveryCts?.Dispose();
            _discoveryCts = new CancellationTokenSource();
            var token = _discoveryCts.Token;

            // When the list is empty by design the empty panel is shown; otherwise the normal
            // discovery panel is shown.
            if (_discoveryEmptyByDesign)
                ShowEmptyDiscoveryPanel();
            else
                ShowDiscoveryPanel();
            HideDeviceEmptyState();
            StartSpinner("Scanning network…");

            // Stays false only when the scan is cancelled. In that case neither the cached device
            // list nor the scan date is saved.
            bool scanFinished = false;
            try
            {
                await _discovery.DiscoverAsync(OnDiscoveredDevice, token);
                scanFinished = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                scanFinished = true;
                Logger.Log($"[Discovery] Scan failed: {ex.Message}");
                // Skips UI work once the window is disposed, because the dispatcher call would
                // touch controls that no longer exist.
                if (!IsDisposed())
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The scan error is shown only when no devices are listed, so a list that
                        // is already filled is not replaced by the message.
                        if (_rows.Count == 0)
                            SetDiscovery("Error", TruncateMsg(ex.Message, 160), isError: true);
                    });
            }
            finally
            {
                // Resetting the flag, stopping the spinner, rebuilding rows and saving the cache
                // all run on the UI thread as one step, so the toolbar state sees them together.
                if (!IsDisposed())
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _discovering = false;
                        StopSpinner();
                        RebuildRows();
                        HideDiscoveryPanel();
                        // Unlike cancellation, a failed scan also sets `scanFinished`, so whatever
                        // devices were found before the failure are still cached with a new scan
                        // date.
                        if (scanFinished)
                        {
                            SaveCachedDiscoveredDevices();
                            SaveScanDate();
                        }
                    });
            }
        }

        /// <summary>
        /// With no rows it only writes the scanning text into the empty summary line and leaves the
        /// panels alone. With rows it shows the grid, the Add button and the discovery panel.
        /// </summary>
        private void ShowDiscoveryPanel()
        {
            if (_rows.Count == 0)
            {
                SetEmptySummaryLine("Scanning network…");
                return;
            }

            if (bdDeviceGrid != null) bdDeviceGrid.Visibility = Visibility.Visible;
            if (btnAddDevice != null) btnAddDevice.Visibility = Visibility.Visible;
            if (pnlDiscovery != null) pnlDiscovery.Visibility = Visibility.Visible;
            UpdateDeviceToolbarState();
        }

        /// <summary>Shows discovering message inside the device card when the device list is empty.</summary>
        private void SetDeviceScanMessage(string status, string detail)
        {
            // Once the list has rows, every status goes to `SetDiscovery` with error styling,
            // including "Caution". The summary line and hint below are used only when the list is
            // empty.
            if (_rows.Count > 0)
            {
                SetDiscovery(status, detail, isError: true);
                return;
            }

            // The device area stays visible and the discovery panel is hidden, so the message
            // shows inside the device card.
            if (pnlDevices != null) pnlDevices.Visibility = Visibility.Visible;
            if (pnlDiscovery != null) pnlDiscovery.Visibility = Visibility.Collapsed;

            // Discovery error: message lives in bdDeviceGrid spinner — never the dark empty banner.
            if (string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase))
            {
                // "Error" is matched without regard to case. It gets a fixed headline, and the
                // detail text goes into the hint under it.
                HideDeviceEmptyState();
                if (bdDeviceGrid != null) bdDeviceGrid.Visibility = Visibility.Visible;
                if (btnAddDevice != null) btnAddDevice.Visibility = Visibility.Visible;
                SetEmptySummaryLine("Couldn’t scan the network");
                ShowEmptyDeviceHint(detail);
                UpdateDeviceToolbarState();
                return;
            }

            // Keep grid + toolbar visible; empty summary line carries scan status.
            if (bdDeviceGrid != null) bdDeviceGrid.Visibility = Visibility.Visible;
            if (btnAddDevice != null) btnAddDevice.Visibility = Visibility.Visible;
            SetEmptySummaryLine(status);
            ShowEmptyDeviceHint(detail);
            UpdateDeviceToolbarState();
        }

        /// <summary>
        /// Stores the text before restarting, so the parameterless `StartSpinner` picks up the new
        /// text. Stopping first replaces any spinner that is already running instead of starting a
        /// second one.
        /// </summary>
        private void StartSpinner(string text)
        {
            _spinnerText = text;
            StopSpinner();
            StartSpinner();
        }


        /// <summary>
        /// Raises the suppress flag while it clears the selection, so `DeviceGrid_SelectionChanged`
        /// does not start a user browse. The flag is lowered right after.
        /// </summary>
        private void ResetDeviceSelection()
        {
            _suppressDeviceSelectionEvents = true;
            if (deviceGrid != null)
                deviceGrid.SelectedItem = null;
            _suppressDeviceSelectionEvents = false;
            UpdateDeviceToolbarState();
        }

        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made in code while the flag is raised are ignored here.
            if (_suppressDeviceSelectionEvents)
                return;
            // Fire-and-forget: the user browse runs on its own, and this handler returns without
            // waiting for it.
            _ = BrowseUsersSilentlyAsync();
        }

        /// <summary>
        /// Clearing `_editingRow` as well as the selection makes the form open in add mode. It also
        /// makes the save path build a request with `IsEdit` false.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ResetDeviceSelection();
            _editingRow = null;
            ShowAddDevicePanel("Add New Device", isNew: true);
        }

        private async void BtnRowLogs_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The Tag must be a `DeviceRow` whose `Device` is not null; any other sender is
            // ignored.
            if ((sender as Button)?.Tag is DeviceRow { Device: { } device })
                await OpenDeviceLogs(device);
        }

        private async void DeviceRow_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only the second click of a double-click opens the logs; a single click does nothing
            // here.
            if (e.ClickCount == 2 && (sender as Border)?.Tag is DeviceRow { Device: { } device })
                await OpenDeviceLogs(device);
        }

        /// <summary>
        /// A mouse-up on a column header, a row or a cell keeps the selection. Only a click on
        /// empty grid space clears it.
        /// </summary>
        private void DeviceGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsInsideDeviceGridColumnHeaders(e.OriginalSource as DependencyObject))
                return;

            bool onRow = TryFindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject, out _);
            if (onRow)
                return;

            bool onCell = TryFindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject, out _);
            if (onCell)
                return;

            ResetDeviceSelection();
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. It returns true if any ancestor is a
        /// column header, and false when it reaches the root or the source is null.
        /// </summary>
        private static bool IsInsideDeviceGridColumnHeaders(DependencyObject? source)
        {
            if (source == null)
                return false;

            var current = source;
            while (current != null)
            {
                if (current is DataGridColumnHeader)
                    return true;
                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// The row's edit button clears the grid selection and then opens the user browse for that
        /// device through `BrowseUsersForDeviceAsync`.
        /// </summary>
        private async void BtnRowEdit_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if ((sender as Button)?.Tag is not DeviceRow { Device: { } device })
                return;

            ResetDeviceSelection();
            await BrowseUsersForDeviceAsync(device);
        }

        // ── Add / Edit panel ────────────────────────────────────────────────

        private void BtnAddCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes and clears the form and leaves edit mode. A new scan starts only when there
            // is a session and the device list is still empty.
            ClosePanel();
            ResetAddDeviceForm();
            _editingRow = null;
            if (_session != null && _rows.Count == 0)
                _ = StartDeviceDiscoveryAsync();
        }

        /// <summary>
        /// In add mode every field is set to its default. In edit mode the fields are filled from
        /// `_editingRow.Device` and the stored credentials. Editing locks the IP box and the
        /// manufacturer combo; adding unlocks them.
        /// </summary>
        private void ShowAddDevicePanel(string title, bool isNew)
        {
            StopSpinner();
            HideLinkSetupState();

            if (lblAddTitle != null) lblAddTitle.Text = title;
            if (txtAddIp != null) txtAddIp.IsReadOnly = !isNew;
            if (cmbAddWay != null)
            {
                cmbAddWay.IsEnabled = isNew;
                // In edit mode the index is set to -1 so that the selection below comes only from
                // the device's own way value.
                cmbAddWay.SelectedIndex = isNew ? 0 : -1;
            }

            if (isNew)
            {
                if (txtAddName != null) txtAddName.Text = "";
                if (txtAddIp != null) txtAddIp.Text = "";
                if (txtAddPort != null) txtAddPort.Text = DevicePort.Default.ToString();
                if (txtAddCommKey != null) txtAddCommKey.Text = "0";
                if (txtAddUsername != null) txtAddUsername.Text = "";
                if (txtAddPassword != null) txtAddPassword.Password = "";
                if (txtAddCorporateId != null) txtAddCorporateId.Text = "";
                if (txtAddSqlDatabaseName != null) txtAddSqlDatabaseName.Text = DefaultSqlDatabaseText();
            }
            else if (_editingRow?.Device != null)
            {
                var d = _editingRow.Device;
                if (txtAddName != null) txtAddName.Text = d.Name ?? "";
                if (txtAddIp != null) txtAddIp.Text = d.Ip ?? "";
                // A stored port of 0 or below shows the default port instead. For example, port 0
                // shows `DevicePort.Default`.
                if (txtAddPort != null) txtAddPort.Text = (d.Port > 0 ? d.Port : DevicePort.Default).ToString();
                if (txtAddCommKey != null) txtAddCommKey.Text = d.CommKey ?? "0";

                if (cmbAddWay != null)
                {
                    // If the combo has no item equal to this string, `SelectedIndex` stays -1 and
                    // the block below falls back to the first item.
                    cmbAddWay.SelectedItem = _editingRow.Device?.NormalizedWay ?? device_way.BIOMAX.ToString();

                    if (cmbAddWay.SelectedIndex == -1)
                    {
                        // Set default to BIOMAX (first item)
                        cmbAddWay.SelectedIndex = 0;
                    }
                }
                if (txtAddCorporateId != null)
                    txtAddCorporateId.Text = d.CorporateId ?? "";
                if (txtAddSqlDatabaseName != null)
                    txtAddSqlDatabaseName.Text = SqlDatabaseNameForEdit(d);

                // Credentials are looked up by device Id. When none are stored, `creds` is null
                // and both boxes stay empty.
                var creds = DeviceCredentialStore.GetCredentials(d.Id);
                if (txtAddUsername != null) txtAddUsername.Text = creds?.Username ?? "";
                if (txtAddPassword != null) txtAddPassword.Password = creds?.Password ?? "";
            }

            if (pnlAddDevice != null) pnlAddDevice.Visibility = Visibility.Visible;
            UpdateDeviceToolbarState();
          
        }

        /// <summary>
        /// Clears every field and its error marker. The SQL database box is set back to its default
        /// text rather than left empty. Finally it unlocks the IP box and the manufacturer combo
        /// that edit mode locks.
        /// </summary>
        private void ResetAddDeviceForm()
        {
            if (txtAddName != null)
            {
                txtAddName.Text = "";
                ClearAddFieldError(txtAddName, lblAddNameErr);
            }

            if (txtAddIp != null)
            {
                txtAddIp.Text = "";
                ClearAddFieldError(txtAddIp, lblAddIpErr);
            }

            if (txtAddPort != null)
            {
                txtAddPort.Text = "";
                ClearAddFieldError(txtAddPort, lblAddPortErr);
            }

            if (txtAddCommKey != null)
            {
                txtAddCommKey.Text = "";
                ClearAddFieldError(txtAddCommKey, lblAddCommKeyErr);
            }

            if (txtAddUsername != null)
            {
                txtAddUsername.Text = "";
                ClearAddFieldError(txtAddUsername, lblAddUsernameErr);
            }

            if (txtAddPassword != null)
            {
                txtAddPassword.Password = "";
                ClearAddFieldError(txtAddPassword, lblAddPasswordErr);
            }

            if (txtAddCorporateId != null)
            {
                txtAddCorporateId.Text = "";
                ClearAddFieldError(txtAddCorporateId, lblAddCorporateIdErr);
            }

            if (txtAddSqlDatabaseName != null)
                txtAddSqlDatabaseName.Text = DefaultSqlDatabaseText();

            if (cmbAddWay != null)
            {
                cmbAddWay.SelectedIndex = 0;
                ClearAddFieldError(cmbAddWay, null);
            }

            if (txtAddIp != null)
            {
                txtAddIp.IsReadOnly = false;
            }

            if (cmbAddWay != null)
            {
                cmbAddWay.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads every field and runs all checks before it returns, so each invalid field shows its
        /// own message at the same time. If any check fails it resizes the form to fit the
        /// messages. Otherwise it builds one request and passes it to `SaveDeviceAsync`.
        /// </summary>
        private async void BtnAddSave_Click(object sender, RoutedEventArgs e)
        {
            HideAddFormErrors();

            var name = txtAddName?.Text.Trim() ?? "";
            var ip = txtAddIp?.Text.Trim() ?? "";
            var selectedWayStr = cmbAddWay?.SelectedItem?.ToString() ?? "";
            var way = WayOptions.FirstOrDefault(x => x.Item1 == selectedWayStr)?.Item2 ?? selectedWayStr;
            // If the port box is missing, the default port is used. A box that is present but
            // empty gives "", which the port check then rejects.
            var port = txtAddPort?.Text.Trim() ?? DevicePort.Default.ToString();
            var commKey = txtAddCommKey?.Text.Trim() ?? "0";
            var username = txtAddUsername?.Text.Trim() ?? "";
            var password = txtAddPassword?.Password ?? "";
            var corporateId = txtAddCorporateId?.Text.Trim() ?? "";
            // When editing, the device's own Id is kept. When adding, the trimmed IP text becomes
            // the id.
            var deviceId = _editingRow?.Device?.Id ?? ip;

            bool valid = true;

            // The name rules are checked in order: required, ASCII letters only, at most 30
            // characters. Only the first rule that fails shows its message, so "Main Gate" fails
            // the letters rule because of the space.
            if (string.IsNullOrWhiteSpace(name))
            {
                valid = false;
                SetAddFieldError(txtAddName, lblAddNameErr, "Device name is required.");
            }
            else if (!Regex.IsMatch(name, @"^[a-zA-Z]+$"))
            {
                valid = false;
                SetAddFieldError(txtAddName, lblAddNameErr, "Alphabets only.");
            }
            else if (name.Length > 30)
            {
                valid = false;
                SetAddFieldError(txtAddName, lblAddNameErr, "Max 30 characters.");
            }

            // An empty IP shows "required". Anything else must pass either the IPv4 check or the
            // hostname check.
            if (string.IsNullOrWhiteSpace(ip))
            {
                valid = false;
                SetAddFieldError(txtAddIp, lblAddIpErr, "IP Address is required.");
            }
            else if (!IsValidIpAddress(ip) && !IsValidDomainOrHostname(ip))
            {
                valid = false;
                SetAddFieldError(txtAddIp, lblAddIpErr, "Invalid IPv4 address or hostname.");
            }

            // The port must parse as an int in 1–65535. "0", "70000", "abc" and "" all fail with
            // the same message.
            if (string.IsNullOrWhiteSpace(port) || !int.TryParse(port, out int portNum) || portNum <= 0 || portNum > 65535)
            {
                valid = false;
                SetAddFieldError(txtAddPort, lblAddPortErr, "Port must be between 1 and 65535.");
            }

            // The comm key is optional. Empty text passes, and any text that parses as an int
            // passes, including "-5".
            if (!string.IsNullOrWhiteSpace(commKey) && !int.TryParse(commKey, out _))
            {
                valid = false;
                SetAddFieldError(txtAddCommKey, lblAddCommKeyErr, "A number only.");
            }

            // The manufacturer check reports on the combo itself, because there is no separate
            // error label for it.
            if (cmbAddWay == null || cmbAddWay.SelectedItem == null || string.IsNullOrWhiteSpace(selectedWayStr))
            {
                valid = false;
                SetAddFieldError(cmbAddWay, null, "Please select a device manufacturer.");
            }

            // These checks compare the mapped code, not the label. Choosing "CP PLUS / REALTIME"
            // therefore makes both username and corporate id required.
            if (way.Equals("CPPLUS", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(username))
            {
                valid = false;
                SetAddFieldError(txtAddUsername, lblAddUsernameErr, "Username is required when manufacturer is CP PLUS / REALTIME.");
            }

            if (way.Equals("CPPLUS", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(corporateId))
            {
                valid = false;
                SetAddFieldError(txtAddCorporateId, lblAddCorporateIdErr, "Corporate Identification number is required when manufacturer is CP PLUS / REALTIME.");
            }

            // The SQL name is checked only while the CP Plus fields are shown. An empty value
            // passes. Otherwise the DB prefix is stripped and the rest must be word characters or
            // spaces, so "TEST_CPP" passes but "TEST-CPP" fails.
            var sqlNameText = txtAddSqlDatabaseName?.Text.Trim() ?? "";
            var usesSqlFields = _addPanelShowsCpPlusFields;
            if (usesSqlFields && !string.IsNullOrWhiteSpace(sqlNameText) && !Regex.IsMatch(SystemDatabaseDeriver.StripDbPrefix(sqlNameText), @"^[\w\s]+$"))
            {
                valid = false;
                SetAddFieldError(txtAddSqlDatabaseName, lblAddSqlDatabaseNameErr, "Alphabets, numbers, or spaces only.");
            }

            // Measures the panel at its fixed width with unlimited height, then fits the result
            // between `MinFormHeight` and the host height minus 64. For example, a desired height
            // of 700 in a 600-high host gives max(536, MinFormHeight).
            if (!valid)
            {
                if (pnlAddDevice != null)
                    pnlAddDevice.Measure(new Size(DevicePanelWidth, double.PositiveInfinity));

                var desiredHeight = pnlAddDevice?.DesiredSize.Height ?? 0;
                var availableHeight = Math.Max(ContentHost.ActualHeight - 64, MinFormHeight);
                var formHeight = Math.Min(Math.Max(desiredHeight, MinFormHeight), availableHeight);

                DevicePanel.Margin = new Thickness(0, 0, 0, 0);
                if (pnlAddDevice != null)
                {
                    pnlAddDevice.Height = formHeight;
                    pnlAddDevice.MaxHeight = availableHeight;
                }

                return;
            }

            // When the CP Plus fields are hidden, the corporate id becomes null and the SQL name
            // becomes `EmptySqlInput`. Anything typed into those hidden boxes is not saved.
            AddDeviceRequest? device;
            if (usesSqlFields)
            {
                device = new AddDeviceRequest
                {
                    DeviceName = name,
                    Ipaddress = ip,
                    Way = way,
                    DeviceId = deviceId,
                    Port = port,
                    CommKey = commKey,
                    Username = username,
                    Password = password,
                    CorporateId = corporateId,
                    SqlDatabaseName = sqlNameText,
                    IsEdit = _editingRow != null
                };
            }
            else
            {
                device = new AddDeviceRequest
                {
                    DeviceName = name,
                    Ipaddress = ip,
                    Way = way,
                    DeviceId = deviceId,
                    Port = port,
                    CommKey = commKey,
                    Username = username,
                    Password = password,
                    CorporateId = null,
                    SqlDatabaseName = SystemDatabaseDeriver.EmptySqlInput,
                    IsEdit = _editingRow != null
                };
            }
            await SaveDeviceAsync(device);
        }

        /// <summary>
        /// Before deleting, it checks that the device group is set up, that the company DB is
        /// known, and that the user confirms in the dialog. If the delete fails because the device
        /// group table is missing, it creates the table and tries once more. Any other failure
        /// shows a Caution message and stops.
        /// </summary>
        private async void BtnAddDelete_Click(object sender, RoutedEventArgs e)
        {
            var device = _editingRow?.Device; if (device == null) return;
            if (!IsDeviceGroupConfigured(device)) { SetDeviceScanMessage("Caution", "Device group is not configured for this sub-branch."); return; }
            if (!IsCompanyDbKnown(device.CompanyId)) { SetDeviceScanMessage("Caution", $"Unable to detect Company DB for CompanyId {device.CompanyId}."); return; }
            // `ShowDialog` returns a nullable bool, so closing the dialog without a choice counts
            // the same as saying no.
            if (new DeleteConfirmWindow(device.Name) { Owner = this }.ShowDialog() != true) return;
            try
            {
                await _deviceGroupService.DeleteDeviceAsync(device);
            }
            catch (Exception ex)
            {
                // Only a "device group not found" error is retried. Any other message stops the
                // delete and the stored credentials are kept.
                if (!IsDeviceGroupNotFoundError(ex.Message)) { SetDeviceScanMessage("Caution", ex.Message); return; }
                try
                {
                    await _deviceGroupService.EnsureTableAsync();
                    await _deviceGroupService.DeleteDeviceAsync(device);
                }
                catch (Exception ex2) { SetDeviceScanMessage("Caution", ex2.Message); return; }
            }
            // Runs only after a successful delete. It removes the stored credentials, reloads the
            // list, closes the panel and starts a new scan, in that order.
            DeviceCredentialStore.RemoveCredentials(device.Id); await ReloadDeviceListAsync(); ClosePanel(); await StartDeviceDiscoveryAsync();
        }

        /// <summary>
        /// Follows the same check-then-retry pattern as delete. It updates or adds the device, then
        /// stores the credentials. If the first try fails because the group table is missing, it
        /// creates the table and runs the same branch once more.
        /// </summary>
        private async Task SaveDeviceAsync(AddDeviceRequest input)
        {
            if (!IsDeviceGroupConfigured(input)) { SetDeviceScanMessage("Caution", "Device group is not configured for this sub-branch."); return; }
            // This check uses the session's company, while the delete path checks the device's own
            // `CompanyId`. `_session` is assumed not to be null here.
            if (!IsCompanyDbKnown(_session!.CompanyId)) { SetDeviceScanMessage("Caution", $"Unable to detect Company DB for CompanyId {_session!.CompanyId}."); return; }
            try
            {
                if (input.IsEdit)
                {
                    await _deviceGroupService.UpdateDeviceAsync(input);
                    // An edit always saves credentials under the request's `DeviceId`, even when
                    // both values are empty, so the stored entry is overwritten.
                    DeviceCredentialStore.SaveCredentials(input.DeviceId, new DeviceCredential(input.Username, input.Password));
                }
                else
                {
                    var added = await _deviceGroupService.AddDeviceAsync(input);
                    var cred = new DeviceCredential(input.Username, input.Password);
                    // A new device's credentials are stored only when they are not empty. They are
                    // keyed by the Id that the service returns, and that Id may be null.
                    if (!cred.IsEmpty) DeviceCredentialStore.SaveCredentials(added?.Id, cred);
                }
            }
            catch (Exception ex)
            {
                // Any error other than the missing group table shows its message, and nothing is
                // reloaded.
                if (!IsDeviceGroupNotFoundError(ex.Message)) { SetDeviceScanMessage("Caution", ex.Message); return; }
                try
                {
                    await _deviceGroupService.EnsureTableAsync();
                    if (input.IsEdit)
                    {
                        await _deviceGroupService.UpdateDeviceAsync(input);
                        DeviceCredentialStore.SaveCredentials(input.DeviceId, new DeviceCredential(input.Username, input.Password));
                    }
                    else
                    {
                        var added = await _deviceGroupService.AddDeviceAsync(input);
                        var cred = new DeviceCredential(input.Username, input.Password);
                        if (!cred.IsEmpty) DeviceCredentialStore.SaveCredentials(added?.Id, cred);
                    }
                }
                catch (Exception ex2) { SetDeviceScanMessage("Caution", ex2.Message); return; }
            }
            // Runs only after a successful save, including a save that worked on the retry.
            await ReloadDeviceListAsync(); ClosePanel(); await StartDeviceDiscoveryAsync();
        }

        /// <summary>
        /// An immutable snapshot of the form as the user typed it. The port and comm key stay as
        /// strings, and the implicit conversion turns it into a `Device`.
        /// </summary>
        public sealed class AddDeviceRequest
        {
            public string DeviceName { get; init; } = "";
            public string Ipaddress { get; init; } = "";
            /// <summary>
            /// When an initializer leaves `Way` out, the default is ESSL. This differs from the
            /// form, whose first combo item is BIOMAX.
            /// </summary>
            public string Way { get; init; } = device_way.ESSL.ToString();
            public string DeviceId { get; init; } = "";
            public string Port { get; init; } = DevicePort.Default.ToString();
            public string CommKey { get; init; } = "0";
            public string Username { get; init; } = "";
            public string CorporateId { get; init; } = "";
            public string Password { get; init; } = "";
            /// <summary>Stored as submitted (e.g. <c>TEST_CPP</c> when user typed that), not normalized with SP_/DB_.</summary>
            public string SqlDatabaseName { get; init; } = SystemDatabaseDeriver.EmptySqlInput;

            /// <summary>
            /// True when the form was opened for an existing row. It decides between update and
            /// add, and whether the converted `Device` keeps its Id.
            /// </summary>
            public bool IsEdit { get; init; }

            /// <summary>The device as Crew keeps it; a new one gets its id from Crew.</summary>
            public static implicit operator Device(AddDeviceRequest request) => new Device
            {
                Id = request.IsEdit ? request.DeviceId : null,
                Name = request.DeviceName,
                Ip = request.Ipaddress,
                Way = request.Way,
                Port = int.TryParse(request.Port, out var port) ? port : 0,
                CommKey = request.CommKey,
                Username = request.Username,
                Password = request.Password,
                CorporateId = request.CorporateId,
                SqlDatabaseName = string.IsNullOrWhiteSpace(request.SqlDatabaseName) ? null : request.SqlDatabaseName
            };
        }

        /// <summary>
        /// Hides the add panel and the fetch-users panel and returns the app to the center view. It
        /// also clears the explicit height set after a failed save, so the next time the form opens
        /// it sizes itself again.
        /// </summary>
        private void ClosePanel()
        {
            if (pnlAddDevice != null) pnlAddDevice.Visibility = Visibility.Collapsed;
            if (pnlAddDevice != null) pnlAddDevice.ClearValue(HeightProperty);
            if (pnlFetchUsers != null) pnlFetchUsers.Visibility = Visibility.Collapsed;
            SetAppView(MgmtAppView.Center);
            UpdateDeviceToolbarState();
        }
        // ── Helpers ─────────────────────────────────────────────────────────

        private void UpdateDeviceToolbarState()
        {
            // Add is enabled only with a session and no scan running. It also needs probed rows,
            // probes still pending, a missing device table for the branch, or an empty list. On
            // top of that it is disabled while the add panel is open.
            var hasCompany = _session != null;
            var canAdd = hasCompany && !_discovering && (
                _discovery.LastProbedRowCount > 0 ||
                ProbeRemainingCount > 0 ||
                _deviceTableMissingForBranch ||
                _rows.Count == 0);
            if (btnAddDevice != null)
                btnAddDevice.IsEnabled = canAdd && pnlAddDevice?.Visibility != Visibility.Visible;

            // The company picker is locked during a scan and whenever it has no items.
            if (cmbCompanySelector != null)
                cmbCompanySelector.IsEnabled = !_discovering && cmbCompanySelector.Items.Count > 0;

            if (deviceGrid != null)
                deviceGrid.IsEnabled = hasCompany;

            // The per-row add host is always collapsed here, whatever the other state is.
            if (rowAddButtonHost != null)
                rowAddButtonHost.Visibility = Visibility.Collapsed;

            RefreshDeviceRowToolbarVisibility();
        }

        // ── Fetch Users Tab Logic ─────────────────────────────────────────

        private bool _fetchUsersProvisioningInProgress;
        /// <summary>
        /// Holds rows for each fetch-users tab. The exited list is a subset of the tracked list,
        /// not a separate group.
        /// </summary>
        private List<FetchedUserRow> _untrackedCachedRows = new();
        private List<FetchedUserRow> _trackedFetchedRows = new();
        private List<FetchedUserRow> _exitedFetchedRows = new();

        /// <summary>
        /// Runs only while the fetch-users panel is visible, on the untracked tab, with a session,
        /// and when no provisioning is in progress. It first binds rows from the device's cached
        /// status so the grid fills at once. It then reads users from the controller, merges them
        /// with the cache and binds again. A failure on the controller read is logged and the
        /// cached rows stay on screen.
        /// </summary>
        private async Task BootstrapControllerFetchUsersAsync()
        {
            if (_fetchUsersProvisioningInProgress || _session == null
                || pnlFetchUsers.Visibility != Visibility.Visible)
                return;

            if (!string.Equals(_fetchUsersActiveTab, FetchUsersTabUntracked, StringComparison.Ordinal))
                return; // only bootstrap for default untracked tab

            var companyId = _session.CompanyId.ToString();
            // With no current device, `cached` and `machine` are null. All three lists then become
            // empty and the grid shows no rows.
            var cached = _currentFetchUsersDevice == null ? null : FetchUsersStatusStore.Get(FetchUsersStatusStore.KeyFor(_currentFetchUsersDevice));
            // Flattens the cache into one list: tracked users become (Tracked, 1), exited users
            // become (Tracked, 0), and untracked users become (not tracked, 1).
            var machine = cached?.Tracked.Select(u => (Row: u, Tracked: true, OperationResults: 1))
                .Concat(cached.Exited.Select(u => (Row: u, Tracked: true, OperationResults: 0)))
                .Concat(cached.Untracked.Select(u => (Row: u, Tracked: false, OperationResults: 1)))
                .Select(u => new { EmpId = u.Row.BiometricDeviceId, EmpName = u.Row.Name, Mobile = (string?)null, Role = (string?)null, u.Tracked, u.OperationResults })
                .ToList();

            // Load cache into memory, split by Tracked flag
            var untracked = new List<FetchedUserRow>();
            var tracked = new List<FetchedUserRow>();
            var exited = new List<FetchedUserRow>();

            if (machine is { Count: > 0 })
            {               
                foreach (var u in machine)
                {
                    var row = new FetchedUserRow
                    {
                        BiometricDeviceId = u.EmpId ?? "",
                        Name = u.EmpName ?? "",
                        Mobile = u.Mobile ?? "",
                        Role = u.Role ?? "",
                        Tracked = u.Tracked,
                        OperationResults = u.OperationResults,                        
                    };
                    if (u.Tracked) tracked.Add(row);
                    else untracked.Add(row);
                    // An exited row goes into both the tracked list and the exited list.
                    if (u.Tracked && u.OperationResults == 0) exited.Add(row);
                }
                // `_fetchUsersMachine` is replaced only when the cache had at least one user;
                // otherwise the earlier value is kept.
                _fetchUsersMachine = machine.ToList();
            }

            _untrackedCachedRows = untracked;
            _trackedFetchedRows = tracked;
            _exitedFetchedRows = exited;
            BindFetchUsersGrid(_fetchUsersActiveTab == FetchUsersTabTracked ? _trackedFetchedRows : _untrackedCachedRows);

            try
            {
                var controllerUsers = await _deviceGroupService.GetFetchedUsersFromControllerAsync();
                var merged = MergeControllerUsersWithCache(controllerUsers);

                var utUsers = merged.Where(u => !u.Tracked).ToList();
                var trUsers = merged.Where(u => u.Tracked).ToList();
                // After the controller read, the exited list comes from `QueryExitedStaff` and not
                // from the merged controller data.
                var exUsers = QueryExitedStaff();

                _untrackedCachedRows = utUsers;
                _trackedFetchedRows = trUsers;
                _exitedFetchedRows = exUsers;
                BindFetchUsersGrid(_fetchUsersActiveTab == FetchUsersTabTracked ? _trackedFetchedRows : _untrackedCachedRows);
            }
            catch (Exception ex)
            {
                Logger.Log($"[FetchUsers] Background device read: {ex.Message}");
            }
        }
        /// <summary>
        /// Toggles the logs view. Without a session it only starts the company picker. A second
        /// click stops auto-refresh and closes the view. Otherwise it shows the table from cache at
        /// once, starts a background refresh and turns on auto-refresh.
        /// </summary>
        private async void BtnViewLogs_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null)
            {
                await InitializeCompanySelectorAsync();
                return;
            }

            if (pnlLogs?.Visibility == Visibility.Visible)
            {
                StopLogsViewAutoRefresh();
                ClosePanel();
                return;
            }

            SetAppView(MgmtAppView.Logs);
            if (pnlLogs != null) pnlLogs.Visibility = Visibility.Visible;
            ShowLogTable(_logsTab);

            try
            {
                // A last sync still marked as in progress, with no manual sync running, is
                // rewritten as failed, so the view does not show a stale busy status.
                if (!ManualSyncInProgress && IsLastSyncStuckInProgress())
                    await UpdateLastSyncStatusAsync(SyncFailed, "Stale sync yellow status was reset.");

                // 1) Cache only — no blocking device grid query. Logs refresh can sync upload logs
                //    to the device; never wait on that before painting the table.
                RefreshLogsViewFromCache(StaleLogGracePeriod);

                // 2) Background refresh — same data paths as periodic logs auto-refresh (device
                //    sync logs when accessible).
                _ = RefreshLogsFromMachineOrCacheAsync(
                    StaleLogGracePeriod,
                    allowMachineRefresh: CanAttemptLogMachineRefresh(clearAttemptTimestamps: true),
                    allowUploadLogResync: CanAttemptUploadLogResyncManual(),
                    restartLocation: FetchReloadRestartLocation.UidRow0);

                StartLogsViewAutoRefresh();
            }
            catch (Exception ex)
            {
                Logger.Log($"[LOGS/SYNC] Logs view load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Every column sort saves the grid's current sort snapshot into settings. If there are no
        /// settings, nothing is saved.
        /// </summary>
        private void DeviceGrid_ColumnSorted(object? sender, EventArgs e)
        {
            if (_settings != null)
                _settings.DeviceGridSortOrder = DeviceGridSortSerializer.Serialize(GetDeviceGridSortSnapshot());
        }

        /// <summary>
        /// Returns header texts ordered by `DisplayIndex`, so columns the user has dragged show in
        /// their new order. Columns with an empty header are dropped.
        /// </summary>
        private IReadOnlyList<string> GetDeviceGridColumnDisplayOrder()
        {
            if (deviceGrid == null)
                return Array.Empty<string>();
            return deviceGrid.Columns.OrderBy(c => c.DisplayIndex)
                .Select(c => (c.Header ?? "").ToString() ?? "")
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>Ascending or descending from header arrows (View order / hidden rows skipped).</summary>
        private MgmtColumnSortDir QueryMgmtDeviceGridColumnSort(int viewOrdinal, string canonical)
        {
            if (deviceGrid == null)
                return MgmtColumnSortDir.None;
            // The column is looked up by its canonical name. A column that is not found reads as
            // unsorted.
            var col = DeviceGridViewHelpers.FindColumnByCanonical(deviceGrid.Columns, canonical);
            if (col == null)
                return MgmtColumnSortDir.None;
            return col.SortDirection switch
            {
                ListSortDirection.Ascending => MgmtColumnSortDir.Asc,
                ListSortDirection.Descending => MgmtColumnSortDir.Desc,
                _ => MgmtColumnSortDir.None
            };
        }

        /// <summary>Header <c>SortMemberPath</c> for this DataGrid column (empty when unsortable).</summary>
        private string QueryMgmtDeviceGridColumnSortKey(int viewOrdinal, string canonical)
        {
            if (deviceGrid == null)
                return "";
            // A missing column, or one with no `SortMemberPath`, gives "", and callers treat "" as
            // unsortable.
            var col = DeviceGridViewHelpers.FindColumnByCanonical(deviceGrid.Columns, canonical);
            return col?.SortMemberPath ?? "";
        }

        /// <summary>
        /// Does nothing when there is no saved order, so the grid's current sort is kept. Otherwise
        /// it clears the grid's sort and adds each saved key in priority order. It also sets the
        /// matching header arrows; a column that can't be found still gets its sort, just without
        /// an arrow.
        /// </summary>
        private void RestoreDeviceGridSortIfAny()
        {
            if (deviceGrid == null || _settings == null)
                return;
            var snaps = DeviceGridSortSerializer.TryDeserialize(_settings.DeviceGridSortOrder);
            if (snaps.Count == 0)
                return;

            deviceGrid.Items.SortDescriptions.Clear();
            foreach (var snap in snaps.Where(s => !string.IsNullOrWhiteSpace(s.SortKey)).OrderBy(s => s.Priority))
            {
                // Any stored direction other than Desc is applied as Ascending, including None.
                var dir = snap.Dir == MgmtColumnSortDir.Desc ? ListSortDirection.Descending : ListSortDirection.Ascending;
                deviceGrid.Items.SortDescriptions.Add(new SortDescription(snap.SortKey, dir));
                var col = DeviceGridViewHelpers.FindColumnByCanonical(deviceGrid.Columns, snap.CanonicalColumnName);
                if (col != null)
                    col.SortDirection = dir;
            }
        }

        /// <summary>
        /// Goes through the visible columns in view order and keeps only those that are sortable,
        /// named and actually sorted. Priorities count 1, 2, … over the kept columns only, in view
        /// order. For example, A ascending, B unsorted and C descending give A priority 1 and C
        /// priority 2.
        /// </summary>
        private IReadOnlyList<MgmtColumnSortSnapshot> GetDeviceGridSortSnapshot()
        {
            if (deviceGrid == null)
                return Array.Empty<MgmtColumnSortSnapshot>();

            var visible = GetVisibleDeviceGridColumnsInViewOrder();
            var outList = new List<MgmtColumnSortSnapshot>();
            int priority = 1;
            foreach (var col in visible)
            {
                if (string.IsNullOrWhiteSpace(col.SortMemberPath))
                    continue;
                var canonical = NormalizeSortedColumnHeaderName((col.Header ?? "").ToString() ?? "");
                if (canonical.Length == 0)
                    continue;
                var dir = QueryMgmtDeviceGridColumnSort(ViewColumnOrdinalOf(visible, col), canonical);
                if (dir == MgmtColumnSortDir.None)
                    continue;
                outList.Add(new MgmtColumnSortSnapshot
                {
                    CanonicalColumnName = canonical,
                    SortKey = col.SortMemberPath,
                    Dir = dir,
                    Priority = priority,
                });
                priority++;
            }

            return outList;
        }

        /// <summary>
        /// Builds the fetch-users sort list in the order of `ordered`, skipping columns with no key
        /// or no direction. It then overwrites the saved setting. Without `queryKey` every column
        /// is skipped, so an empty list is saved. `_settings` is assumed not to be null.
        /// </summary>
        private void ApplySortEntriesStateForFetchUsersGrid(
            string gridKey,
            List<string> ordered,
            Func<int, string, MgmtColumnSortDir> queryDir,
            Func<int, string, string>? queryKey = null)
        {
            var entries = new List<MgmtColumnSortSnapshot>();
            int p = 1;
            for (int i = 0; i < ordered.Count; i++)
            {
                var canonical = CanonicalFetchUsersColumn(gridKey, ordered[i]);
                var key = queryKey != null ? queryKey(i, canonical) : "";
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                var d = queryDir(i, canonical);
                if (d == MgmtColumnSortDir.None)
                    continue;
                entries.Add(new MgmtColumnSortSnapshot
                {
                    CanonicalColumnName = canonical,
                    SortKey = key,
                    Dir = d,
                    Priority = p
                });
                p++;
            }

            Logger.Log(entries.Count == 0
                ? $"[DashboardWindow] Sort-state empty for {gridKey} (none)"
                : $"[DashboardWindow] Sort-state persisted for {gridKey}: {string.Join(" / ", entries.Select(t => $"{t.CanonicalColumnName}:{t.Dir}:{t.SortKey}"))}");
            _settings!.FetchUsersGridSortOrder = DeviceGridSortSerializer.Serialize(entries);
        }

        /// <summary>
        /// The header label is trimmed before it is canonicalized for the given grid, so "Name "
        /// and "Name" map to the same column.
        /// </summary>
        private static string CanonicalFetchUsersColumn(string gridKey, string headerLabel)
        {
            var trimmed = (headerLabel ?? "").Trim();
            return FetchUsersCanonicalizeColumnHeader(gridKey, trimmed);
        }

        /// <summary>
        /// Restores the saved fetch-users sort by giving the active grid the stored entries that
        /// have a key. They are passed in stored order. It does nothing when there are no settings,
        /// no active grid or no saved entries.
        /// </summary>
        private void RestoreFetchUsersGridSortIfAny()
        {
            if (_settings == null)
                return;

            var grid = FetchUsersActiveGrid();
            if (grid == null)
                return;
            var snaps = DeviceGridSortSerializer.TryDeserialize(_settings.FetchUsersGridSortOrder);
            if (snaps.Count == 0)
                return;

            grid.SortColumnsNow = snaps.Where(s => !string.IsNullOrWhiteSpace(s.SortKey)).ToList();
        }
    }
}

/*
 * Sends the server a description of this installation: a persistent install id, the program
 * version, OS, machine name, CPU, core count, RAM and the disk of the program's drive.
 * ReportOnceDailyAsync gates the send with a marker file holding the local date and version. It
 * writes the marker only after the send returns and logs errors instead of throwing. The install
 * id lives in its own file and is cached for the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    public static class ConnectorInstallReporter
    {
        private static readonly string BaseDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "EvmeRo", "JalsaVia");
        private static readonly string InstallIdPath = Path.Combine(BaseDir, "connector_install_id.txt");
        private static readonly string LastReportDatePath = Path.Combine(BaseDir, "last_install_report_date.txt");
        private static string _cachedInstallId;

        /// <summary>
        /// Reports this install at most once per day and connector version.
        /// </summary>
        public static async Task ReportOnceDailyAsync(ApiClient api, int companyId)
        {
            try
            {
                if (WasReportedToday()) return;
                await ReportAsync(api, companyId);
                // Written only after the report returns, so a failed send is retried on the next
                // call the same day.
                SaveReportDate();
            }
            catch (Exception ex)
            {
                Logger.Log("[ConnectorInstallReporter] Report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A new version changes the marker, so an upgrade reports again on the same day;
        /// DateTime.Today is the local date.
        /// </summary>
        private static string ReportMarker =>
            DateTime.Today.ToString("yyyy-MM-dd") + " " + CurrentVersion;

        private static string CurrentVersion =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        /// <summary>
        /// Any read error counts as not reported, so the report is sent again rather than skipped.
        /// </summary>
        private static bool WasReportedToday()
        {
            try
            {
                if (!File.Exists(LastReportDatePath)) return false;
                return string.Equals(File.ReadAllText(LastReportDatePath).Trim(), ReportMarker,
                    StringComparison.Ordinal);
            }
            catch { return false; }
        }

        private static void SaveReportDate()
        {
            try
            {
                Directory.CreateDirectory(BaseDir);
                File.WriteAllText(LastReportDatePath, ReportMarker);
            }
            catch { /* best effort — worst case the report repeats on the next run */ }
        }

        /// <summary>
        /// A file whose text is not a GUID is replaced with a new id. If reading or writing fails,
        /// a new id is kept in memory only, so the next process run may report under another id.
        /// </summary>
        private static string GetOrCreateInstallId()
        {
            if (_cachedInstallId != null) return _cachedInstallId;
            try
            {
                if (File.Exists(InstallIdPath))
                {
                    string existing = File.ReadAllText(InstallIdPath).Trim();
                    if (Guid.TryParse(existing, out _))
                    {
                        _cachedInstallId = existing;
                        return _cachedInstallId;
                    }
                }
                string fresh = Guid.NewGuid().ToString();
                Directory.CreateDirectory(BaseDir);
                AtomicFileWrite.WriteAllText(InstallIdPath, fresh);
                _cachedInstallId = fresh;
            }
            catch (Exception ex)
            {
                Logger.Log("[ConnectorInstallReporter] Failed to load/create install id: " + ex.Message);
                _cachedInstallId = Guid.NewGuid().ToString();
            }
            return _cachedInstallId;
        }

        /// <summary>
        /// Each hardware query fails on its own: the error is logged, the value stays null or 0,
        /// and the report is still sent.
        /// </summary>
        private static async Task ReportAsync(ApiClient api, int companyId)
        {
            string installId = GetOrCreateInstallId();
            string version = CurrentVersion;

            string cpu = null;
            int cores = Environment.ProcessorCount;
            long totalRamMb = 0, freeRamMb = 0, totalDiskMb = 0, freeDiskMb = 0;

            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_Processor");
                foreach (System.Management.ManagementObject proc in searcher.Get())
                {
                    // Only the first processor returned is used.
                    cpu = proc["Name"]?.ToString()?.Trim();
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[ConnectorInstallReporter] CPU query failed: " + ex.Message);
            }

            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
                foreach (System.Management.ManagementObject os in searcher.Get())
                {
                    if (os["TotalVisibleMemorySize"] != null)
                        totalRamMb = Convert.ToInt64(os["TotalVisibleMemorySize"]) / 1024L;
                    if (os["FreePhysicalMemory"] != null)
                        freeRamMb = Convert.ToInt64(os["FreePhysicalMemory"]) / 1024L;
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[ConnectorInstallReporter] RAM query failed: " + ex.Message);
            }

            try
            {
                // Measures the drive holding the program's directory, which is not necessarily the
                // system drive.
                string root = Path.GetPathRoot(AppContext.BaseDirectory);
                var drive = new DriveInfo(root);
                // Converts bytes to whole megabytes, rounded down.
                totalDiskMb = drive.TotalSize / (1024 * 1024);
                freeDiskMb = drive.AvailableFreeSpace / (1024 * 1024);
            }
            catch (Exception ex)
            {
                Logger.Log("[ConnectorInstallReporter] Disk query failed: " + ex.Message);
            }

            // An exception from this call reaches ReportOnceDailyAsync, which logs it and skips
            // writing the marker.
            await api.ReportConnectorInstallAsync(
                companyId,
                installId,
                version,
                Environment.OSVersion.VersionString,
                Environment.MachineName,
                cpu,
                cores,
                totalRamMb,
                freeRamMb,
                totalDiskMb,
                freeDiskMb);
            Logger.Log($"[ConnectorInstallReporter] Reported install {installId}, version={version}.");
        }
    }
}

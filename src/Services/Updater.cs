/*
 * Checks a JSON update manifest for a version newer than the running assembly and downloads that
 * installer to the temp folder. It keeps the installer's path as pending only after
 * AuthenticodeVerifier accepts its signature. InstallPendingUpdate later takes that path once and
 * starts it as a separate process. _pendingPath is shared by both and is read and written only
 * under _lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;
using Newtonsoft.Json.Linq;

namespace JalsaVia.Services
{
    /// <summary>
    /// Finds a newer connector in Crew's update manifest, downloads it, and keeps it
    /// pending only once its Authenticode signature is Crew's; SyncService installs a
    /// pending update when the window may be interrupted.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// One client serves every request; the ten-minute timeout has to cover the full installer
        /// download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private readonly AppConfig _config;
        private readonly object _lock = new object();
        private string _pendingPath;

        public Updater(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Falls back to 1.0.0 when the assembly carries no version.
        /// </summary>
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

        public bool HasPendingUpdate
        {
            // A pending path whose file was deleted no longer counts, so the next check downloads
            // again.
            get { lock (_lock) return _pendingPath != null && File.Exists(_pendingPath); }
        }

        /// <summary>Checks the manifest and, for a newer version, downloads and verifies it. Never throws.</summary>
        public async Task CheckForUpdateAsync()
        {
            try
            {
                if (HasPendingUpdate) return;
                Logger.Log($"[Update] {UpdateStage.Checking} {_config.UpdateManifestUrl}");
                var manifest = JObject.Parse(await Http.GetStringAsync(_config.UpdateManifestUrl));
                if (!Version.TryParse((string)manifest["version"], out var offered) || offered <= CurrentVersion)
                    return;

                // A relative url resolves against the manifest's location; an absolute one is used
                // as is.
                var fileUrl = new Uri(new Uri(_config.UpdateManifestUrl), (string)manifest["url"]);
                string dir = Path.Combine(Path.GetTempPath(), "JalsaVia-update");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, $"JalsaVia-Setup-{offered}.exe");
                Logger.Log($"[Update] {UpdateStage.Downloading} {offered} from {fileUrl}");
                // The whole file is held in memory before it is written.
                await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(fileUrl));

                Logger.Log($"[Update] {UpdateStage.Verifying} {path}");
                string refusal, warning = null;
                // A verifier exception counts as a refusal, so an unchecked file never becomes
                // pending.
                try { refusal = AuthenticodeVerifier.CheckSignedByCrew(path, out warning); }
                catch (Exception ex) { refusal = "the signature could not be verified: " + ex.Message; }
                if (refusal != null)
                {
                    Logger.Log($"[Update] Refused {offered}: {refusal}");
                    File.Delete(path);
                    return;
                }
                if (warning != null)
                    Logger.Log("[Update] " + warning);
                // Set only after verification has passed.
                lock (_lock) _pendingPath = path;
                Logger.Log($"[Update] {offered} verified; it installs when the window is idle.");
            }
            catch (Exception ex)
            {
                Logger.Log("[Update] Check failed: " + ex.Message);
            }
        }

        /// <summary>Starts the verified installer, which replaces and restarts the program.</summary>
        public UpdateInstallOutcome InstallPendingUpdate()
        {
            string path;
            lock (_lock)
            {
                path = _pendingPath;
                // Taken and cleared in one locked step so that two calls cannot start the
                // installer twice; after a failed launch nothing is pending any more.
                _pendingPath = null;
            }
            if (path == null || !File.Exists(path)) return UpdateInstallOutcome.LaunchFailed;
            try
            {
                Logger.Log($"[Update] {UpdateStage.Installing} {path}");
                Process.Start(new ProcessStartInfo(path, "/VERYSILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
                Logger.Log($"[Update] {UpdateStage.Restarting}: the installer took over.");
                // Means the process started, not that the install finished.
                return UpdateInstallOutcome.LaunchSucceeded;
            }
            catch (Exception ex)
            {
                Logger.Log("[Update] Installer did not start: " + ex.Message);
                return UpdateInstallOutcome.LaunchFailed;
            }
        }
    }
}

/*
 * Keeps the current user's Run registry entry for this executable in step with the user's choice.
 * Enable writes the quoted exe path followed by /autostart, but leaves alone an entry that points
 * at a different exe that still exists. Disable deletes the value. Set pairs either call with a
 * marker file under local app data, and TurnedOffByUser checks that marker so a start can skip
 * turning autostart back on. Registry and file errors in these methods are logged rather than
 * thrown.
 */
using System;
using Microsoft.Win32;
using JalsaVia.Security;

namespace JalsaVia.Windows
{
    public static class AutoStart
    {
        private const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "JalsaVia";

        /// <summary>
        /// Returns true only when the value is a non-empty string; a missing key, a missing or
        /// non-string value, or a read error all give false.
        /// </summary>
        public static bool IsEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
                if (key is null) return false;
                var v = key.GetValue(ValueName) as string;
                return !string.IsNullOrEmpty(v);
            }
            catch (Exception ex)
            {
                Logger.Log($"[AutoStart] IsEnabled failed: {ex.Message}");
                return false;
            }
        }

        public static void Enable()
        {
            try
            {
                var exePath = System.Windows.Forms.Application.ExecutablePath;
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
                if (key is null) { Logger.Log("[AutoStart] Could not open registry key for writing."); return; }

                // Leave an entry alone when it points at a DIFFERENT, still-existing file:
                // that is another (likely production) install we must not hijack.
                var existing = key.GetValue(ValueName) as string;
                // The exact value written. Comparing against it case-insensitively means a
                // matching entry is simply rewritten unchanged.
                var desired = $"\"{exePath}\" /autostart";
                if (!string.IsNullOrWhiteSpace(existing)
                    && !string.Equals(existing, desired, StringComparison.OrdinalIgnoreCase))
                {
                    // An entry that cannot be parsed, or whose exe no longer exists, falls through
                    // and is overwritten, so a stale path from a removed install gets replaced.
                    var currentExe = ExtractExePath(existing);
                    if (!string.IsNullOrWhiteSpace(currentExe)
                        && System.IO.File.Exists(currentExe)
                        && !string.Equals(currentExe, exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log($"[AutoStart] Leaving existing autostart entry alone (points at a different, still-valid install): {currentExe}");
                        return;
                    }
                }

                key.SetValue(ValueName, desired);
                Logger.Log($"[AutoStart] Enabled: {exePath} /autostart");
            }
            catch (Exception ex)
            {
                Logger.Log($"[AutoStart] Enable failed: {ex.Message}");
            }
        }

        /// <summary>Pull the exe path out of a Run-key value like "\"C:\\...\\JalsaVia.exe\" /autostart".</summary>
        private static string ExtractExePath(string runKeyValue)
        {
            // Example: "\"C:\\X\\JalsaVia.exe\" /autostart" loses its suffix, then its quotes,
            // giving C:\X\JalsaVia.exe. A value with neither the suffix nor quotes comes back only
            // trimmed.
            if (string.IsNullOrWhiteSpace(runKeyValue)) return null;
            var value = runKeyValue.Trim();
            if (value.EndsWith(" /autostart", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - " /autostart".Length).Trim();
            // The Length check stops a lone quote character, which both starts and ends with a
            // quote, from being cut.
            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length > 1)
                value = value.Substring(1, value.Length - 2);
            return value;
        }

        public static void Disable()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
                // If the Run key is missing, the null-conditional skips the delete and nothing is
                // logged.
                if (key?.GetValue(ValueName) is not null)
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                    Logger.Log("[AutoStart] Disabled.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[AutoStart] Disable failed: {ex.Message}");
            }
        }

        // Marks that the user switched autostart off in Settings, so a start does not turn it on again.
        private static readonly string TurnedOffMarker = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VendorCo", "JalsaVia", "autostart_off");

        /// <summary>
        /// Only the marker's existence counts; the timestamp written into it is never read here.
        /// </summary>
        public static bool TurnedOffByUser => System.IO.File.Exists(TurnedOffMarker);

        public static void Set(bool enabled)
        {
            if (enabled) Enable();
            else Disable();
            try
            {
                // The registry change comes first. If recording the marker fails, the change stays
                // in place and the failure is only logged.
                if (enabled) System.IO.File.Delete(TurnedOffMarker);
                else System.IO.File.WriteAllText(TurnedOffMarker, DateTime.Now.ToString("o"));
            }
            catch (Exception ex)
            {
                Logger.Log($"[AutoStart] Could not record the choice: {ex.Message}");
            }
        }
    }
}

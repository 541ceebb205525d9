using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    /// <summary>
    /// Memory of whether each device has ever been reachable from this
    /// connector, persisted across restarts.
    /// </summary>
    public static class DeviceLocationStore
    {
        /// <summary>How often a device already judged to be at another location is re-checked.</summary>
        public static readonly TimeSpan ReprobeInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Guards both the cache and the file. Every member touches them only while holding it.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly string StorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "EvmeRo", "JalsaVia", "device_locations.json");

        /// <summary>
        /// Loaded once and then kept, so later changes to the file on disk are not seen.
        /// </summary>
        private static Dictionary<string, Entry> _cache;

        /// <summary>
        /// False for devices without a key and for the MATRIX, TIMEMACHINE, BIOMAX
        /// and CP Plus ways; true for all others.
        /// </summary>
        public static bool AppliesTo(Device device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.DeviceKey)) return false;
            string way = device.NormalizedWay;
            if (way == "MATRIX" || way == "TIMEMACHINE" || way == "BIOMAX") return false;
            return !device.IsCpPlusWay;
        }

        /// <summary>True when this device is currently judged to be at another location.</summary>
        public static bool IsOtherLocation(Device device)
        {
            if (!AppliesTo(device)) return false;
            lock (Lock)
            {
                // Keys match case-insensitively because the loaded map is rebuilt with
                // OrdinalIgnoreCase.
                return LoadUnsafe().TryGetValue(device.DeviceKey, out var entry) && entry.State.OtherLocation;
            }
        }

        /// <summary>True when this device has, at least once, been reached from this connector.</summary>
        public static bool HasReached(Device device)
        {
            if (!AppliesTo(device)) return false;
            lock (Lock)
            {
                return LoadUnsafe().TryGetValue(device.DeviceKey, out var entry) && entry.State.EverReached;
            }
        }

        /// <summary>
        /// Rate-limits the re-check for a device already judged to be at another
        /// location. Returns true when a re-check should be attempted now.
        /// </summary>
        public static bool TryClaimReprobe(Device device)
        {
            if (!AppliesTo(device)) return false;

            lock (Lock)
            {
                Dictionary<string, Entry> store = LoadUnsafe();
                if (!store.TryGetValue(device.DeviceKey, out Entry entry) || !entry.State.OtherLocation)
                    return false;

                DateTime now = DateTime.UtcNow;
                // A device with no probe time yet can be re-checked at once.
                if (entry.LastProbeUtc.HasValue && now - entry.LastProbeUtc.Value < ReprobeInterval)
                    return false;

                // The claim is stored before the re-check runs. Other callers within the interval
                // get false, even if the re-check fails.
                entry.LastProbeUtc = now;
                SaveUnsafe(store);
                return true;
            }
        }

        /// <summary>
        /// Forgets that a device was ever reached, for when its IP turned out to
        /// be answering for a different device.
        /// </summary>
        public static void ForgetReached(Device device)
        {
            if (!AppliesTo(device)) return;

            lock (Lock)
            {
                Dictionary<string, Entry> store = LoadUnsafe();
                if (!store.TryGetValue(device.DeviceKey, out Entry entry)) return;
                // With nothing to clear, there is no log entry and no write.
                if (!entry.State.EverReached && entry.State.ConsecutiveUnreachable == 0) return;

                entry.State.EverReached = false;
                entry.State.ConsecutiveUnreachable = 0;
                Logger.Log($"[Location] {device.DisplayName} ({device.Ip}): earlier reads came from a " +
                           "different device at a substituted IP - history cleared.");
                SaveUnsafe(store);
            }
        }

        /// <summary>Records the outcome of a connect attempt and persists the result.</summary>
        public static bool Observe(Device device, bool reached, bool unreachable)
        {
            if (!AppliesTo(device)) return false;

            lock (Lock)
            {
                Dictionary<string, Entry> store = LoadUnsafe();
                if (!store.TryGetValue(device.DeviceKey, out Entry entry))
                {
                    entry = new Entry();
                    // A new entry counts as ever reached when enrolled users are stored for the
                    // key. This takes EnrolledUserStore's lock while holding Lock, so that class
                    // must not call back here under its own lock.
                    entry.State.EverReached = EnrolledUserStore.Load(device.DeviceKey).Count > 0;
                    store[device.DeviceKey] = entry;
                }

                bool wasOther = entry.State.OtherLocation;
                DeviceLocationPolicy.Apply(entry.State, reached, unreachable);

                // The first re-check then comes one ReprobeInterval after the device is judged to
                // be elsewhere.
                if (entry.State.OtherLocation && !wasOther)
                    entry.LastProbeUtc = DateTime.UtcNow;

                if (wasOther != entry.State.OtherLocation)
                {
                    Logger.Log(entry.State.OtherLocation
                        ? $"[Location] {device.DisplayName} ({device.Ip}) has never been reachable from this PC - " +
                          $"treating it as another location's device; re-checking every {ReprobeInterval.TotalMinutes:0} min."
                        : $"[Location] {device.DisplayName} ({device.Ip}) is reachable from this PC again - syncing it here.");
                }

                SaveUnsafe(store);
                return entry.State.OtherLocation;
            }
        }

        private static Dictionary<string, Entry> LoadUnsafe()
        {
            if (_cache != null) return _cache;
            try
            {
                // A file holding JSON null deserializes to null, which becomes an empty map below.
                _cache = File.Exists(StorePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(StorePath))
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Log("[Location] Load failed: " + ex.Message);
                CorruptFile.SetAside(StorePath);
                // The empty map is not cached, so the next call tries to load again.
                return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            }
            // Deserialized keys use the default comparer, so the map is copied into one that
            // ignores case.
            _cache = new Dictionary<string, Entry>(_cache ?? new Dictionary<string, Entry>(), StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        private static void SaveUnsafe(Dictionary<string, Entry> map)
        {
            try
            {
                string folder = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
                // A failed write is only logged, and the change stays in the cache.
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(map, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("[Location] Save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// This is the per-device value as written to the JSON file.
        /// </summary>
        private sealed class Entry
        {
            public DeviceLocationState State { get; set; } = new DeviceLocationState();
            public DateTime? LastProbeUtc { get; set; }
        }
    }
}

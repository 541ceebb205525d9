/*
 * Keeps the latest fetch-users snapshot per device, split into tracked, untracked and exited rows,
 * in a JSON map keyed by KeyFor. The map is read from disk once into a static cache, and one lock
 * covers both calls. Update replaces one key in the cache and rewrites the whole file, while Get
 * answers from the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalsaVia.Models;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    public class FetchUsersRowSnapshot
    {
        public string BiometricDeviceId { get; set; }
        public string Name { get; set; }
        public string LastPunchTime { get; set; }
    }

    public class FetchUsersDeviceSnapshot
    {
        public DateTime UpdatedAtLocal { get; set; }
        /// <summary>
        /// A snapshot built in code starts with empty arrays rather than null.
        /// </summary>
        public FetchUsersRowSnapshot[] Tracked { get; set; } = new FetchUsersRowSnapshot[0];
        public FetchUsersRowSnapshot[] Untracked { get; set; } = new FetchUsersRowSnapshot[0];
        public FetchUsersRowSnapshot[] Exited { get; set; } = new FetchUsersRowSnapshot[0];
    }

    public static class FetchUsersStatusStore
    {
        private static readonly object Lock = new object();
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeRo",
            "JalsaVia",
            "fetch_users_status.json");

        private static Dictionary<string, FetchUsersDeviceSnapshot> _cache;

        /// <summary>
        /// A device with a non-blank ID gets "id:" plus the trimmed ID, so " 7 " gives "id:7".
        /// Otherwise the key is "ip:" plus the IP, and a null device gives plain "ip:".
        /// </summary>
        public static string KeyFor(Device device)
        {
            if (string.IsNullOrWhiteSpace(device?.Id)) return "ip:" + device?.Ip;
            return "id:" + device.Id.Trim();
        }

        public static void Update(string key, FetchUsersDeviceSnapshot snapshot)
        {
            // A blank key or a null snapshot is ignored silently rather than stored.
            if (string.IsNullOrWhiteSpace(key) || snapshot == null) return;
            lock (Lock)
            {
                var all = LoadUnsafe();
                // This changes the cached map before saving. If the save fails, Get still returns
                // the new snapshot for the rest of the process.
                all[key] = snapshot;
                SaveUnsafe(all);
            }
        }

        public static FetchUsersDeviceSnapshot Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            lock (Lock)
            {
                // The stored snapshot object itself is returned, so any changes the caller makes
                // to it show up in later Get calls.
                return LoadUnsafe().TryGetValue(key, out var value) ? value : null;
            }
        }

        private static Dictionary<string, FetchUsersDeviceSnapshot> LoadUnsafe()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(StorePath))
                {
                    var json = File.ReadAllText(StorePath);
                    _cache = JsonConvert.DeserializeObject<Dictionary<string, FetchUsersDeviceSnapshot>>(json)
                             ?? new Dictionary<string, FetchUsersDeviceSnapshot>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    _cache = new Dictionary<string, FetchUsersDeviceSnapshot>(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FetchUsersStatusStore] Load failed: " + ex.Message);
                CorruptFile.SetAside(StorePath);
                // This fallback is not put in _cache, so the next call tries to read the file
                // again.
                return new Dictionary<string, FetchUsersDeviceSnapshot>(StringComparer.OrdinalIgnoreCase);
            }
            return _cache;
        }

        private static void SaveUnsafe(Dictionary<string, FetchUsersDeviceSnapshot> snapshots)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(snapshots, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("[FetchUsersStatusStore] Save failed: " + ex.Message);
            }
        }
    }
}

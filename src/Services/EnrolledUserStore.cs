/*
 * Keeps each device's map of enrolled user ids to names in one JSON file, with a lazily loaded
 * in-memory copy. Load and Save both go through LoadUnsafe under one lock. Callers always get and
 * hand over copies, so the cached maps are never shared with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    /// <summary>
    /// Local memory of the enrolled users (biometric id to name) per device,
    /// persisted so it survives restarts.
    /// </summary>
    public static class EnrolledUserStore
    {
        private static readonly object StoreLock = new object();

        private static readonly string StorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "EvmeRo", "JalsaVia", "enrolled_users.json");

        private sealed class Store
        {
            [JsonProperty("devices")]
            public Dictionary<string, Dictionary<long, string>> Devices { get; set; }
                = new Dictionary<string, Dictionary<long, string>>();
        }

        /// <summary>
        /// Null until the first load; after that, reads come from here instead of the file.
        /// </summary>
        private static Store _cache;

        public static Dictionary<long, string> Load(string deviceKey)
        {
            // Keys are trimmed, then matched exactly, case included, because the dictionary uses
            // the default comparer.
            string key = (deviceKey ?? string.Empty).Trim();
            if (key.Length == 0) return new Dictionary<long, string>();

            lock (StoreLock)
            {
                Store store = LoadUnsafe();
                // A copy, so callers can change the result without altering the cache.
                return store.Devices.TryGetValue(key, out var users)
                    ? new Dictionary<long, string>(users)
                    : new Dictionary<long, string>();
            }
        }

        public static void Save(string deviceKey, Dictionary<long, string> users)
        {
            string key = (deviceKey ?? string.Empty).Trim();
            // A null or empty map is ignored, so Save never clears a device's stored users.
            if (key.Length == 0 || users == null || users.Count == 0) return;

            lock (StoreLock)
            {
                Store store = LoadUnsafe();
                store.Devices[key] = new Dictionary<long, string>(users);
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                // Every device's map is rewritten together on each save.
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(store, Formatting.Indented));
                _cache = store;
            }
        }

        private static Store LoadUnsafe()
        {
            if (_cache != null) return _cache;
            // A missing file gives an empty store that is cached, so the disk is not checked
            // again.
            if (!File.Exists(StorePath)) return _cache = new Store();

            try
            {
                // JSON text "null" deserializes to null, hence the fallback.
                var parsed = JsonConvert.DeserializeObject<Store>(File.ReadAllText(StorePath)) ?? new Store();
                _cache = parsed;
                return parsed;
            }
            catch (Exception ex)
            {
                Logger.Log($"[EnrolledUserStore] Load failed (starting empty): {ex.Message}");
                CorruptFile.SetAside(StorePath);
                // This empty store is not cached, so the next call reads the file again.
                return new Store();
            }
        }
    }
}

/*
 * Records the device IDs deleted on this PC in a JSON array file and answers whether a given ID is
 * among them. IDs are trimmed and compared case-insensitively. The set is loaded once into a
 * static cache and rewritten in full whenever a new ID is marked, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>
    /// Per-PC store of device IDs the operator has deleted locally.
    /// </summary>
    public static class LocallyDeletedDeviceStore
    {
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeRo", "JalsaVia", "locally_deleted_devices.json");

        private static readonly object Lock = new object();
        private static HashSet<string> _cache;

        public static void MarkDeleted(string deviceId)
        {
            // Blank IDs are never recorded, and IsLocallyDeleted treats them as not deleted.
            if (string.IsNullOrWhiteSpace(deviceId)) return;
            lock (Lock)
            {
                var set = LoadUnsafe();
                // HashSet.Add returns false for an ID already present (for example "ab" after
                // "AB"), so repeat marks skip the file write.
                if (set.Add(deviceId.Trim()))
                    SaveUnsafe(set);
            }
        }

        public static bool IsLocallyDeleted(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            lock (Lock)
            {
                var set = LoadUnsafe();
                return set.Contains(deviceId.Trim());
            }
        }

        private static HashSet<string> LoadUnsafe()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(StorePath))
                {
                    var json = File.ReadAllText(StorePath);
                    var arr = JsonConvert.DeserializeObject<string[]>(json) ?? new string[0];
                    _cache = new HashSet<string>(arr, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    _cache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[LocallyDeletedDevices] Load failed: " + ex.Message);
                CorruptFile.SetAside(StorePath);
                // This set is not cached, so the next call reads the file again. If MarkDeleted
                // saves this set instead, SaveUnsafe makes it the cache.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return _cache;
        }

        private static void SaveUnsafe(HashSet<string> ids)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(ids.ToArray(), Formatting.Indented));
                // The cache is set only after a successful write. On failure the added ID still
                // sits in the set, and when that set is the cache it reads as deleted until the
                // process ends.
                _cache = ids;
            }
            catch (Exception ex)
            {
                Logger.Log("[LocallyDeletedDevices] Save failed: " + ex.Message);
            }
        }
    }
}

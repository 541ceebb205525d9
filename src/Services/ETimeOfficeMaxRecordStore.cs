/*
 * Keeps one string cursor per device ID in a JSON file. Every Load and Save reads the whole file
 * under a single lock, so nothing is cached between calls and each Save rewrites the full map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>
    /// Persists the e-timeoffice cursor per device under LocalApplicationData.
    /// </summary>
    public static class ETimeOfficeMaxRecordStore
    {
        private static readonly object StoreLock = new();
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeRo", "JalsaVia", "etimeoffice_maxrecords.json");

        private sealed class Store
        {
            [JsonProperty("records")]
            public Dictionary<string, string> Records { get; set; } = new();
        }

        public static string Load(string deviceId)
        {
            lock (StoreLock)
            {
                var s = LoadUnsafe();
                // IDs are trimmed and a null ID maps to the empty key, so " A1 " and "A1" share an
                // entry. An unknown device yields an empty string, not null.
                return s.Records.TryGetValue((deviceId ?? string.Empty).Trim(), out var v) ? v : string.Empty;
            }
        }

        public static void Save(string deviceId, string maxRecord)
        {
            lock (StoreLock)
            {
                var s = LoadUnsafe();
                s.Records[(deviceId ?? string.Empty).Trim()] = maxRecord;
                var dir = Path.GetDirectoryName(StorePath);
                Directory.CreateDirectory(dir!);
                // Errors from creating the folder or writing the file are not caught here; they
                // reach the caller once the lock is released.
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(s, Formatting.Indented));
            }
        }

        private static Store LoadUnsafe()
        {
            if (!File.Exists(StorePath)) return new Store();
            try
            {
                var json = File.ReadAllText(StorePath);
                // A file holding JSON null deserializes to null, which the fallback turns into an
                // empty store.
                return JsonConvert.DeserializeObject<Store>(json) ?? new Store();
            }
            catch (Exception ex)
            {
                Logger.Log("[ETimeOfficeMaxRecordStore] Load failed: " + ex.Message);
                // After a failed read, the next Save writes a file holding only its own entry.
                CorruptFile.SetAside(StorePath);
                return new Store();
            }
        }
    }
}

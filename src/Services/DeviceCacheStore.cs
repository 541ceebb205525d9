/*
 * Keeps one JSON file of devices per company id in a device_cache subfolder. The folder path is
 * static and set by Init. Until Init runs, Load returns an empty array and Save does nothing. All
 * three calls share one lock.
 */
using System;
using System.IO;
using JalsaVia.Models;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>
    /// The last non-empty device list Crew gave for each company, for when Crew
    /// cannot be reached (devices_{companyId}.json in the app-data folder).
    /// </summary>
    public static class DeviceCacheStore
    {
        private static readonly object Lock = new object();
        private static string _dir;

        public static void Init(string appDataDir)
        {
            lock (Lock)
                _dir = Path.Combine(appDataDir, "device_cache");
        }

        public static Device[] Load(int companyId)
        {
            lock (Lock)
            {
                string path = PathFor(companyId);
                try
                {
                    // No Init, no file and JSON null all give an empty array, never null, so
                    // callers need no null check.
                    if (path == null || !File.Exists(path)) return new Device[0];
                    return JsonConvert.DeserializeObject<Device[]>(File.ReadAllText(path)) ?? new Device[0];
                }
                catch (Exception ex)
                {
                    Logger.Log($"[DeviceCache] Load failed for company {companyId}: {ex.Message}");
                    // On a read or parse failure the file is handed to CorruptFile.SetAside and an
                    // empty array is returned.
                    CorruptFile.SetAside(path);
                    return new Device[0];
                }
            }
        }

        public static void Save(int companyId, Device[] devices)
        {
            // Null or empty lists are skipped, so an empty answer never replaces the last known
            // devices. This check runs before the lock is taken.
            if (devices == null || devices.Length == 0) return;
            lock (Lock)
            {
                string path = PathFor(companyId);
                if (path == null) return;
                try
                {
                    // The folder is created on every save, because Init only records the path.
                    Directory.CreateDirectory(_dir);
                    AtomicFileWrite.WriteAllText(path, JsonConvert.SerializeObject(devices, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Logger.Log($"[DeviceCache] Save failed for company {companyId}: {ex.Message}");
                }
            }
        }

        private static string PathFor(int companyId) =>
            _dir == null ? null : Path.Combine(_dir, $"devices_{companyId}.json");
    }
}

/*
 * Persists undelivered upload batches as a JSON list under the local app-data folder, and keeps an
 * in-memory set of devices armed for a resync. The queue loads lazily into a static cache. Every
 * public queue method takes one lock and then calls LoadUnsafe and SaveUnsafe, which assume that
 * lock is held. Each change is written back at once, but save failures are only logged, so memory
 * can run ahead of the file. ResyncUploadBypass lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>Failed upload batches, kept until Crew takes them (attendance_upload_queue.json).</summary>
    public static class AttendanceUploadQueueStore
    {
        private static readonly object Lock = new object();
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeRo", "JalsaVia", "attendance_upload_queue.json");

        /// <summary>
        /// Null until the first LoadUnsafe; after that the file is not read again, so this list is
        /// the working copy.
        /// </summary>
        private static List<QueuedAttendanceUpload> _cache;

        public static QueuedAttendanceUpload[] Load()
        {
            // Returns a copy of the list, so callers can iterate while other threads enqueue or
            // remove; the items inside are shared, not copied.
            lock (Lock)
                return LoadUnsafe().ToArray();
        }

        public static void Enqueue(QueuedAttendanceUpload item)
        {
            lock (Lock)
            {
                LoadUnsafe().Add(item);
                SaveUnsafe();
            }
        }

        public static void Remove(string id)
        {
            lock (Lock)
            {
                // Removes every entry with that id and saves only when something was removed; an
                // unknown id causes no write.
                if (LoadUnsafe().RemoveAll(q => q.Id == id) > 0)
                    SaveUnsafe();
            }
        }

        public static void MarkAttempt(string id, string reason)
        {
            lock (Lock)
            {
                // Only the first match is updated; an id that is already gone is ignored without a
                // write.
                var item = LoadUnsafe().FirstOrDefault(q => q.Id == id);
                if (item == null) return;
                item.AttemptCount++;
                item.LastError = reason;
                item.LastAttemptAtUtc = DateTime.UtcNow;
                SaveUnsafe();
            }
        }

        public static int CountQueuedPunches()
        {
            lock (Lock)
                return LoadUnsafe().Sum(q => q.Punches?.Length ?? 0);
        }

        private static List<QueuedAttendanceUpload> LoadUnsafe()
        {
            if (_cache != null) return _cache;
            try
            {
                _cache = File.Exists(StorePath)
                    ? JsonConvert.DeserializeObject<List<QueuedAttendanceUpload>>(File.ReadAllText(StorePath))
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Log("[UploadQueue] Load failed: " + ex.Message);
                // The failed file is handed to CorruptFile.SetAside and the queue starts empty;
                // the next save writes a new file at the same path.
                CorruptFile.SetAside(StorePath);
            }
            // A missing file, JSON null or an unreadable file all end as an empty list, which is
            // cached so the load is not retried.
            return _cache ??= new List<QueuedAttendanceUpload>();
        }

        private static void SaveUnsafe()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                // The whole list is serialised each time; if the write fails, the change stays in
                // memory and goes out with the next successful save.
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(_cache, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("[UploadQueue] Save failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Devices whose punches Crew asked to be sent again (a resync): while armed, punches
    /// already marked uploaded on this PC are offered for upload once more.
    /// </summary>
    public static class ResyncUploadBypass
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Keys are trimmed and compared case-insensitively, so " DEV1 " and "dev1" are one device.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ArmedAtUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Arms the device as of the time Crew asked for the resync.</summary>
        public static void Arm(string deviceId, DateTime requestedAtUtc)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return;
            // Arming again overwrites the time, so a later resync request moves that device's time
            // forward.
            lock (Lock)
                ArmedAtUtc[deviceId.Trim()] = requestedAtUtc;
        }

        public static bool IsActive(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            lock (Lock)
                return ArmedAtUtc.ContainsKey(deviceId.Trim());
        }

        /// <summary>Disarms the devices armed before <paramref name="clearArmedBeforeUtc"/>.</summary>
        public static void Clear(IEnumerable<string> deviceIds, DateTime clearArmedBeforeUtc)
        {
            lock (Lock)
            {
                foreach (var id in deviceIds.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()))
                {
                    // A device is disarmed only if it was armed strictly before the cut-off: one
                    // armed at 10:05 survives a Clear with cut-off 10:00, so a request that
                    // arrives after the cut-off is kept.
                    if (ArmedAtUtc.TryGetValue(id, out var armedAt) && armedAt < clearArmedBeforeUtc)
                        ArmedAtUtc.Remove(id);
                }
            }
        }
    }
}

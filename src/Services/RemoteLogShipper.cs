/*
 * Buffers log entries in memory and sends them in batches through ApiClient. Enqueue appends under
 * Lock and drops the oldest entry past 2000. A one-minute timer started by Init calls FlushAsync,
 * which sends nothing until SetContext has supplied an ApiClient and a positive company id. Init
 * must run first: it sets the spool file path that PersistSpool writes to and reloads entries
 * saved by a previous run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>
    /// Ships important log lines to Crew. Lines wait in a spool until the company is
    /// known (SetContext); a timer drains it, and what is left at exit is saved for the next run.
    /// </summary>
    public static class RemoteLogShipper
    {
        private const int MaxSpool = 2000;
        private static readonly TimeSpan DrainInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Guards every static field; the network send happens outside it.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly List<RemoteLogEntry> Spool = new List<RemoteLogEntry>();
        private static string _spoolPath;
        private static ApiClient _api;
        private static int _companyId;
        private static Timer _drainTimer;

        public class RemoteLogEntry
        {
            public string Level { get; set; }
            public string Message { get; set; }
            public int? DeviceId { get; set; }
            public DateTime AtUtc { get; set; }
        }

        public static void Init(string appDataDir)
        {
            lock (Lock)
            {
                _spoolPath = Path.Combine(appDataDir, "remote_log_spool.json");
                try
                {
                    if (File.Exists(_spoolPath))
                    {
                        // Saved lines go in front, so they stay ahead of anything enqueued before
                        // Init.
                        Spool.InsertRange(0, JsonConvert.DeserializeObject<List<RemoteLogEntry>>(File.ReadAllText(_spoolPath))
                                             ?? new List<RemoteLogEntry>());
                        // Deleted once loaded, so the same lines are not reloaded and shipped
                        // again on the next run.
                        File.Delete(_spoolPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("[RemoteLog] Spool reload failed: " + ex.Message);
                }
                // ??= keeps repeated Init calls from starting a second timer; the first tick comes
                // one minute after Init.
                _drainTimer ??= new Timer(_ => _ = FlushAsync(), null, DrainInterval, DrainInterval);
            }
        }

        public static void SetContext(ApiClient api, int companyId)
        {
            lock (Lock)
            {
                _api = api;
                _companyId = companyId;
            }
        }

        public static void Enqueue(string level, string message, int? deviceId = null)
        {
            lock (Lock)
            {
                // At 2000 entries the oldest is removed before the add, so the count stays at
                // 2000.
                if (Spool.Count >= MaxSpool)
                    Spool.RemoveAt(0);
                Spool.Add(new RemoteLogEntry { Level = level, Message = message, DeviceId = deviceId, AtUtc = DateTime.UtcNow });
            }
        }

        /// <summary>Sends the spool to Crew; on failure the lines stay for the next try.</summary>
        public static async Task FlushAsync()
        {
            ApiClient api;
            int companyId;
            RemoteLogEntry[] batch;
            lock (Lock)
            {
                api = _api;
                companyId = _companyId;
                // Without a context the entries simply wait in the spool.
                if (api == null || companyId <= 0 || Spool.Count == 0) return;
                batch = Spool.ToArray();
                // Snapshot and clear under the lock: entries enqueued during the send land in the
                // now-empty spool and are not sent twice.
                Spool.Clear();
            }

            try
            {
                await api.SendRemoteLogsAsync(companyId, batch);
            }
            catch (Exception ex)
            {
                Logger.Log($"[RemoteLog] Shipping {batch.Length} line(s) failed: {ex.Message}");
                lock (Lock)
                    Spool.InsertRange(0, batch.Take(MaxSpool - Math.Min(MaxSpool, Spool.Count)));
            }
        }

        /// <summary>Saves the lines not shipped yet for the next run. Never throws.</summary>
        public static void PersistSpool()
        {
            lock (Lock)
            {
                try
                {
                    // Writes nothing before Init or when the spool is empty; holding the lock
                    // keeps Enqueue from changing the list while it is serialized.
                    if (_spoolPath == null || Spool.Count == 0) return;
                    AtomicFileWrite.WriteAllText(_spoolPath, JsonConvert.SerializeObject(Spool));
                }
                catch (Exception ex)
                {
                    Logger.Log("[RemoteLog] Spool not saved: " + ex.Message);
                }
            }
        }
    }
}

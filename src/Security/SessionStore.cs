/*
 * Keeps one saved sign-in as a JSON file in the given folder and mirrors it in an in-memory cache,
 * with all three methods serialised on one lock. Load reads the disk only while the cache is
 * empty, Save writes the file and then caches the object, and Clear drops the cache and deletes
 * the file.
 */
using System;
using System.IO;
using JalsaVia.Models;
using Newtonsoft.Json;

namespace JalsaVia.Security
{
    /// <summary>The saved sign-in (session.json in the app-data folder).</summary>
    public class SessionStore
    {
        private readonly object _lock = new object();
        private readonly string _path;
        private AuthSession _cache;

        public SessionStore(string appDataDir)
        {
            _path = Path.Combine(appDataDir, "session.json");
        }

        /// <summary>The saved session, or null when there is none or it cannot be read.</summary>
        public AuthSession Load()
        {
            lock (_lock)
            {
                // The cached object itself is returned, so edits a caller makes to it are seen by
                // later Loads until Save or Clear.
                if (_cache != null) return _cache;
                try
                {
                    // A missing file is not cached, so the next Load checks the disk again.
                    if (!File.Exists(_path)) return null;
                    return _cache = JsonConvert.DeserializeObject<AuthSession>(File.ReadAllText(_path));
                }
                catch (Exception ex)
                {
                    Logger.Log("[Session] Load failed: " + ex.Message);
                    // On a read or parse failure the path is handed to CorruptFile.SetAside and
                    // null is returned.
                    Services.CorruptFile.SetAside(_path);
                    return null;
                }
            }
        }

        public void Save(AuthSession session)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    AtomicFileWrite.WriteAllText(_path, JsonConvert.SerializeObject(session, Formatting.Indented));
                    // The cache is set only after the write succeeds, so a failed save leaves the
                    // previous session in memory.
                    _cache = session;
                }
                catch (Exception ex)
                {
                    Logger.Log("[Session] Save failed: " + ex.Message);
                }
            }
        }

        /// <summary>Forgets the saved session (sign-out).</summary>
        public void Clear()
        {
            lock (_lock)
            {
                // The cache is dropped even if the delete then fails; File.Delete does not throw
                // when the file is absent.
                _cache = null;
                try { File.Delete(_path); }
                catch (Exception ex) { Logger.Log("[Session] Clear failed: " + ex.Message); }
            }
        }
    }
}

/*
 * Keeps a username and password for each device id in device_credentials.json under the folder
 * given to Init. It reads the file once into a cache that ignores case, and rewrites the whole map
 * after each change. Passwords are decrypted with DPAPI for the current Windows user on load and
 * encrypted again on each save, so the cache holds plain text and the file holds Base64. Each
 * public method holds one lock around the cache and the file, and the Unsafe helpers assume that
 * lock is held. Before Init the path is null, so reads find nothing and saves are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace JalsaVia.Security
{
    public class DeviceCredential
    {
        public DeviceCredential(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }

        /// <summary>
        /// Not written to the file. It is true only when the username is blank and the password is
        /// null or empty, so a password made of spaces still counts as set.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(Username) && string.IsNullOrEmpty(Password);
    }

    /// <summary>
    /// Per-device username and password entered on this PC (device_credentials.json),
    /// the password encrypted for the signed-in Windows user (DPAPI).
    /// </summary>
    public static class DeviceCredentialStore
    {
        private static readonly object Lock = new object();
        private static string _path;
        /// <summary>
        /// Null means the file has not been read yet; Init and a failed load set it back to null so
        /// that the next access reads the file again.
        /// </summary>
        private static Dictionary<string, DeviceCredential> _cache;

        public static void Init(string appDataDir)
        {
            lock (Lock)
            {
                _path = Path.Combine(appDataDir, "device_credentials.json");
                _cache = null;
            }
        }

        public static DeviceCredential GetCredentials(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            // Keys are trimmed here and compared ignoring case, so " Dev1 " and "DEV1" find the
            // same entry.
            lock (Lock)
                return LoadUnsafe().TryGetValue(deviceId.Trim(), out var credential) ? credential : null;
        }

        public static void SaveCredentials(string deviceId, DeviceCredential credential)
        {
            if (string.IsNullOrWhiteSpace(deviceId) || credential == null) return;
            lock (Lock)
            {
                var all = LoadUnsafe();
                // Replaces any earlier entry for the same device.
                all[deviceId.Trim()] = credential;
                SaveUnsafe(all);
            }
        }

        public static void RemoveCredentials(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return;
            lock (Lock)
            {
                var all = LoadUnsafe();
                // The file is rewritten only when an entry was actually removed.
                if (all.Remove(deviceId.Trim()))
                    SaveUnsafe(all);
            }
        }

        private static Dictionary<string, DeviceCredential> LoadUnsafe()
        {
            if (_cache != null) return _cache;
            _cache = new Dictionary<string, DeviceCredential>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (_path != null && File.Exists(_path))
                {
                    var saved = JsonConvert.DeserializeObject<Dictionary<string, DeviceCredential>>(File.ReadAllText(_path));
                    foreach (var pair in saved ?? new Dictionary<string, DeviceCredential>())
                        _cache[pair.Key] = new DeviceCredential(pair.Value.Username, Unprotect(pair.Value.Password));
                }
            }
            catch (Exception ex)
            {
                // Set aside, not written over; while it cannot be moved (locked), the next call reads it again.
                Logger.Log("[DeviceCredentials] Load failed: " + ex.Message);
                Services.CorruptFile.SetAside(_path);
                _cache = null;
                // The empty map returned here is not cached, so a save made now writes only what
                // the caller adds to it.
                return new Dictionary<string, DeviceCredential>(StringComparer.OrdinalIgnoreCase);
            }
            return _cache;
        }

        private static void SaveUnsafe(Dictionary<string, DeviceCredential> all)
        {
            if (_path == null) return;
            try
            {
                // Encrypts copies for the file; the cached entries keep their plain-text
                // passwords.
                var stored = all.ToDictionary(p => p.Key, p => new DeviceCredential(p.Value.Username, Protect(p.Value.Password)));
                AtomicFileWrite.WriteAllText(_path, JsonConvert.SerializeObject(stored, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("[DeviceCredentials] Save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty passwords are stored as they are; any other password becomes UTF-8 bytes
        /// protected for the current Windows user, then Base64.
        /// </summary>
        private static string Protect(string password) => string.IsNullOrEmpty(password) ? password
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

        /// <summary>
        /// An entry that another Windows user protected, or that is not valid Base64, throws here
        /// and fails the whole load.
        /// </summary>
        private static string Unprotect(string stored) => string.IsNullOrEmpty(stored) ? stored
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
    }
}

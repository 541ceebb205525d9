using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    /// <summary>
    /// Diagnostic snapshot returned by <see cref="BiomaxOdbcPushProvider.QueryHealthCheckAsync"/>.
    /// </summary>
    public sealed class BiomaxSqlProbe
    {
        /// <summary>
        /// Instance host as configured on the device (ds=).
        /// </summary>
        public string DataSource;

        /// <summary>
        /// The SQL Server's NETBIOS machine name, materialised at this host.
        /// </summary>
        public string ServerName;

        /// <summary>
        /// The named instance name, or null when the host is the default instance.
        /// </summary>
        public string ServiceName;

        /// <summary>
        /// The database the configured ODBC connection currently resolves to.
        /// </summary>
        public string DatabaseName;

        /// <summary>
        /// Newest <c>LogDateTime</c> in the Att table for the configured serial. Null when no rows
        /// exist for this serial.
        /// </summary>
        public DateTime? SerialNewestLogDateTime;

        /// <summary>
        /// Human-readable summary appended to staleness warnings so operators can tell at a glance
        /// whether we are reading the instance they think we are.
        /// </summary>
        public string DescribeIdentity()
        {
            return $"@@SERVERNAME={ServerName ?? "(null)"}, @@SERVICENAME={ServiceName ?? "(null)"}, DB_NAME()={DatabaseName ?? "(null)"}";
        }
    }

    /// <summary>
    /// Newest <c>LogDateTime</c> for one serial in the Att table.
    /// Used for the staleness diagnostic's cross-check.
    /// </summary>
    public sealed class BiomaxSerialNewest
    {
        public string SerialNo;
        public DateTime? NewestLogDateTime;
    }

    /// <summary>
    /// Pure helpers for the Biomax "latest Att row" staleness diagnostic. No SQL, no logging, no
    /// service state.
    /// </summary>
    public static class BiomaxStaleness
    {
        /// <summary>
        /// The newest Att row for a device's serial is considered stale after 24 hours.
        /// </summary>
        public static readonly TimeSpan StaleThreshold = TimeSpan.FromHours(24);

        /// <summary>Min spacing between stale diagnostics (and WARNING lines) for one device+serial.</summary>
        public static readonly TimeSpan WarningInterval = TimeSpan.FromHours(6);

        /// <summary>Min spacing for the remote-instance identity line.</summary>
        public static readonly TimeSpan RemoteInfoInterval = TimeSpan.FromHours(1);

        /// <summary>Composite throttle key so several machines on one host stay independent.</summary>
        public static string DeviceThrottleKey(string deviceKey, string serialNo)
            => (deviceKey ?? string.Empty) + "|" + (serialNo ?? string.Empty).Trim();

        /// <summary>
        /// Whether a newest local row puts an expected machine past the stale threshold. A device with
        /// <b>no Att rows at all</b> counts as stale too.
        /// </summary>
        public static bool IsStale(DateTime? newestLocal, DateTime nowLocal, TimeSpan threshold)
        {
            if (!newestLocal.HasValue)
                return true;
            return (nowLocal - newestLocal.Value) > threshold;
        }

        /// <summary>
        /// Other serials whose newest row is newer than the device's own. Serials are compared by value,
        /// case-insensitively and trimmed.
        /// </summary>
        public static BiomaxSerialNewest[] NewerOtherSerials(
            string serialNo,
            DateTime? newestLocal,
            IEnumerable<BiomaxSerialNewest> topSerials)
        {
            var self = (serialNo ?? string.Empty).Trim();
            return (topSerials ?? Enumerable.Empty<BiomaxSerialNewest>())
                .Where(s => s != null && s.NewestLogDateTime.HasValue)
                .Where(s => !string.Equals((s.SerialNo ?? string.Empty).Trim(), self, StringComparison.OrdinalIgnoreCase))
                .Where(s => !newestLocal.HasValue || s.NewestLogDateTime.Value > newestLocal.Value)
                .ToArray();
        }

        /// <summary>
        /// Compose the exact WARNING wording the operator sees in the logs.
        /// <paramref name="topSerials"/> is the newest-per-serial list - it is
        /// computed by the caller; this only formats it.
        /// </summary>
        public static string BuildWarning(
            string serialNo,
            DateTime? newestLocal,
            DateTime nowLocal,
            IEnumerable<BiomaxSerialNewest> topSerials,
            string identity = null)
        {
            var list = (topSerials ?? Enumerable.Empty<BiomaxSerialNewest>()).Where(s => s != null).ToArray();
            string whenClause;
            if (newestLocal.HasValue)
            {
                var ageHours = (nowLocal - newestLocal.Value).TotalHours;
                whenClause = $"newest row {Fmt(newestLocal)} ({ageHours.ToString("0", CultureInfo.InvariantCulture)}h ago)";
            }
            else
            {
                whenClause = "no rows at all for this serial";
            }
            var serialsClause = list.Length == 0
                ? "(none)"
                : string.Join(", ", list.Select(s => (s.SerialNo ?? "(null)") + "=" + Fmt(s.NewestLogDateTime)));
            var warn = $"[Sync][Biomax] WARNING: Biomax Att table stale for serial {serialNo}: {whenClause}; newest serials in Att: {serialsClause}";

            var newer = NewerOtherSerials(serialNo, newestLocal, list);
            if (newer.Length > 0)
            {
                warn += ". Other serial(s) have newer rows ("
                        + string.Join(", ", newer.Select(s => s.SerialNo))
                        + ") - the device's serial may have changed, or Smart Office is writing under a different SerialNo.";
            }

            if (!string.IsNullOrWhiteSpace(identity))
                warn += " [" + identity + "]";
            return warn;
        }

        private static string Fmt(DateTime? t)
        {
            if (!t.HasValue)
                return "(null)";
            return t.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Per-key minimum-interval throttle for log warnings. Thread-safe.
    /// </summary>
    public sealed class WarningThrottle
    {
        private readonly TimeSpan _interval;
        private readonly Dictionary<string, DateTime> _lastUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        public WarningThrottle(TimeSpan interval) => _interval = interval;

        /// <summary>Whether <paramref name="key"/> has never fired, or fired at least one interval ago (read-only).</summary>
        public bool CanFire(string key, DateTime nowUtc)
        {
            lock (_lock)
                return !_lastUtc.TryGetValue(key ?? string.Empty, out var last) || (nowUtc - last) >= _interval;
        }

        /// <summary>
        /// Atomic check-and-mark: true only when this caller is the one that may fire now.
        /// </summary>
        public bool TryAcquire(string key, DateTime nowUtc)
        {
            lock (_lock)
            {
                key = key ?? string.Empty;
                if (_lastUtc.TryGetValue(key, out var last) && (nowUtc - last) < _interval)
                    return false;
                _lastUtc[key] = nowUtc;
                return true;
            }
        }
    }

    /// <summary>
    /// Reads the attendance rows a BIOMAX device pushes into the Smart Office database
    /// (table Att: SerialNo, UserId, LogDateTime, InOutMode) over ODBC, with the driver
    /// the settings name, on the server at the device's address.
    /// </summary>
    public sealed class BiomaxOdbcPushProvider
    {
        private readonly string _connectionString;
        private readonly string _dataSource;

        public BiomaxOdbcPushProvider(string odbcDriver, Device device)
        {
            _dataSource = device.Ip;
            var builder = new OdbcConnectionStringBuilder { Driver = odbcDriver };
            builder["Server"] = device.Ip;
            if (device.Port > 0) builder["Port"] = device.Port;
            builder["Database"] = device.EffectiveSqlDatabaseName;
            if (string.IsNullOrWhiteSpace(device.Username))
                builder["Trusted_Connection"] = "yes";
            else
            {
                builder["Uid"] = device.Username;
                builder["Pwd"] = device.Password ?? "";
            }
            _connectionString = builder.ConnectionString;
        }

        /// <summary>The serial's Att rows at or after <paramref name="fromLocal"/> (all when null), oldest first.</summary>
        public Task<List<LogRecord>> ReadAttFromAsync(string serialNo, DateTime? fromLocal) => Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT UserId, LogDateTime, InOutMode FROM Att WHERE SerialNo = ? AND LogDateTime >= ? ORDER BY LogDateTime";
            command.Parameters.Add(new OdbcParameter("serial", OdbcType.VarChar) { Value = serialNo ?? "" });
            command.Parameters.Add(new OdbcParameter("from", OdbcType.DateTime) { Value = fromLocal ?? new DateTime(2000, 1, 1) });
            var rows = new List<LogRecord>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string userId = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim();
                var at = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Local);
                rows.Add(new LogRecord
                {
                    UserId = long.TryParse(userId, out var id) ? id : 0,
                    BiometricId = userId,
                    Timestamp = new DateTimeOffset(at).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                    Status = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                    DeviceSerialNumber = serialNo
                });
            }
            return rows;
        });

        /// <summary>Which server and database the connection reaches, and the serial's newest row.</summary>
        public Task<BiomaxSqlProbe> QueryHealthCheckAsync(string serialNo) => Task.Run(() =>
        {
            var probe = new BiomaxSqlProbe { DataSource = _dataSource };
            using var connection = Open();
            try
            {
                using var identity = connection.CreateCommand();
                identity.CommandText = "SELECT @@SERVERNAME, @@SERVICENAME, DB_NAME()";
                using var reader = identity.ExecuteReader();
                if (reader.Read())
                {
                    probe.ServerName = reader.IsDBNull(0) ? null : reader.GetString(0);
                    probe.ServiceName = reader.IsDBNull(1) ? null : reader.GetString(1);
                    probe.DatabaseName = reader.IsDBNull(2) ? null : reader.GetString(2);
                }
            }
            catch (OdbcException)
            {
                // Not SQL Server: the identity stays unknown.
            }
            using var newest = connection.CreateCommand();
            newest.CommandText = "SELECT MAX(LogDateTime) FROM Att WHERE SerialNo = ?";
            newest.Parameters.Add(new OdbcParameter("serial", OdbcType.VarChar) { Value = serialNo ?? "" });
            var value = newest.ExecuteScalar();
            probe.SerialNewestLogDateTime = value is DateTime at ? at : null;
            return probe;
        });

        /// <summary>The newest Att row of each serial, newest first.</summary>
        public Task<BiomaxSerialNewest[]> QueryNewestPerSerialAsync(int top = 10) => Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT SerialNo, MAX(LogDateTime) FROM Att GROUP BY SerialNo";
            var list = new List<BiomaxSerialNewest>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                list.Add(new BiomaxSerialNewest
                {
                    SerialNo = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture),
                    NewestLogDateTime = reader.IsDBNull(1) ? null : reader.GetDateTime(1)
                });
            return list.OrderByDescending(s => s.NewestLogDateTime).Take(top).ToArray();
        });

        private OdbcConnection Open()
        {
            var connection = new OdbcConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}

/*
 * Holds the connector's settings, read from a JSON file by Load with defaults for any property the
 * file omits, and builds every API endpoint URL from ApiBaseUrl. SessionApiKey is static, so
 * Json.NET neither fills it from the file nor writes it out, and it is shared by the whole
 * process.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace JalsaVia.Models
{
    /// <summary>
    /// Settings from Resources\config.json: the Crew API, the e-timeoffice cloud,
    /// the ODBC driver for BIOMAX, the discovery subnets and the sync interval.
    /// </summary>
    public class AppConfig
    {
        /// <summary>Connector key of the signed-in session; sent with every Crew call.</summary>
        public static string SessionApiKey { get; set; }

        public string ApiBaseUrl { get; set; } = "https://portal.example/api";
        public string PortalUrl { get; set; } = "https://portal.example";
        public string ETimeOfficeBaseUrl { get; set; } = "https://api.etimeoffice.com/api";
        public string OdbcDriver { get; set; } = "SQL Server";
        public string[] DiscoverySubnets { get; set; } = new string[0];
        public int SyncIntervalSeconds { get; set; } = 300;

        /// <summary>
        /// Each URL is recomputed from ApiBaseUrl on every read, so a changed base applies at once.
        /// </summary>
        public string LoginUrl => Api("auth/login");
        public string RefreshUrl => Api("auth/refresh");
        public string CompaniesUrl => Api("companies");
        public string DevicesUrl => Api("devices");
        public string BulkPunchesUrl => Api("attendance/bulk-punches");
        public string RemoteLogsUrl => Api("connector/logs");
        public string InstallReportUrl => Api("connector/installs");
        public string UpdateManifestUrl => Api("connector/update");

        /// <summary>
        /// Trailing slashes are trimmed so the join has exactly one: a base of "x/api/" with
        /// "devices" gives "x/api/devices", and a null base gives "/devices".
        /// </summary>
        public string Api(string path) => (ApiBaseUrl ?? "").TrimEnd('/') + "/" + path;

        public static AppConfig Load(string path)
        {
            // A missing file throws instead of falling back to defaults. An empty file or JSON
            // null deserializes to null, which becomes InvalidDataException.
            if (!File.Exists(path))
                throw new FileNotFoundException($"The settings file {path} is missing. Reinstall JalsaVia.", path);
            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path))
                   ?? throw new InvalidDataException($"The settings file {path} is empty.");
        }
    }
}

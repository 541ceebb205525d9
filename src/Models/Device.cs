/*
 * Models one device entry read from JSON with Json.NET, together with values derived from it that
 * other code can use directly. Many wire spellings of the same field (camelCase, snake_case and
 * other names) reach one public property through private setter-only aliases. The computed members
 * at the end turn raw fields into usable values: a lookup key, a display name, an upper-cased
 * connection way, and a port, database name and PIN that fall back to defaults. DiscoveredDevice
 * is a smaller shape with its own port and way defaults.
 */
using Newtonsoft.Json;

namespace JalsaVia.Models;

public class Device
{
    public int CompanyId { get; set; }

    [JsonProperty("deviceId")]
    public string? Id { get; set; }

    /// <summary>
    /// Json.NET fills private members marked with JsonProperty, so these setter-only aliases accept
    /// other key spellings. Each one copies its value only while Id is blank, so the first
    /// non-blank alias wins. A "deviceId" key read later still overwrites it, because the public
    /// setter is unconditional. The same pattern repeats for the other aliases in this class.
    /// </summary>
    [JsonProperty("id")]
    private string? IdAlias { set { if (string.IsNullOrWhiteSpace(Id)) Id = value; } }

    [JsonProperty("device_id")]
    private string? IdSnake { set { if (string.IsNullOrWhiteSpace(Id)) Id = value; } }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("deviceName")]
    private string? DeviceNameAlias { set { if (string.IsNullOrWhiteSpace(Name)) Name = value; } }

    [JsonProperty("device_name")]
    private string? DeviceNameSnake { set { if (string.IsNullOrWhiteSpace(Name)) Name = value; } }

    [JsonProperty("serialNo")]
    public string? SerialNo { get; set; }

    [JsonProperty("ipAddress")]
    public string? Ip { get; set; }

    [JsonProperty("ip")]
    private string? IpAlias { set { if (string.IsNullOrWhiteSpace(Ip)) Ip = value; } }

    [JsonProperty("deviceIp")]
    private string? DeviceIpAlias { set { if (string.IsNullOrWhiteSpace(Ip)) Ip = value; } }

    [JsonProperty("device_ip")]
    private string? DeviceIpSnake { set { if (string.IsNullOrWhiteSpace(Ip)) Ip = value; } }

    [JsonProperty("port")]
    public int Port { get; set; }

    /// <summary>
    /// Port aliases apply only while Port is zero or negative, so a positive port already read is
    /// kept. A later "port" key still overwrites it.
    /// </summary>
    [JsonProperty("devicePort")]
    private int DevicePortAlias { set => Port = Port <= 0 ? value : Port; }

    [JsonProperty("device_port")]
    private int DevicePortSnake { set => Port = Port <= 0 ? value : Port; }

    [JsonProperty("pin")]
    public int Pin { get; set; }

    [JsonProperty("commKey")]
    public string? CommKey { get; set; }

    [JsonProperty("comm_key")]
    private string? CommKeySnake { set { if (string.IsNullOrWhiteSpace(CommKey)) CommKey = value; } }

    [JsonProperty("commkey")]
    private string? CommKeyAlias { set { if (string.IsNullOrWhiteSpace(CommKey)) CommKey = value; } }

    [JsonProperty("way")]
    public string? Way { get; set; }

    [JsonProperty("deviceWay")]
    private string? DeviceWayAlias { set { if (string.IsNullOrWhiteSpace(Way)) Way = value; } }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("username")]
    public string? Username { get; set; }

    [JsonProperty("password")]
    public string? Password { get; set; }

    [JsonProperty("corporateId")]
    public string? CorporateId { get; set; }

    [JsonProperty("corporate_id")]
    private string? CorporateIdSnake { set { if (string.IsNullOrWhiteSpace(CorporateId)) CorporateId = value; } }

    [JsonProperty("corpId")]
    private string? CorpIdAlias { set { if (string.IsNullOrWhiteSpace(CorporateId)) CorporateId = value; } }

    [JsonProperty("companyCode")]
    private string? CompanyCodeAlias { set { if (string.IsNullOrWhiteSpace(CorporateId)) CorporateId = value; } }

    [JsonProperty("lastSyncAt")]
    public string? LastSyncAt { get; set; }

    [JsonProperty("last_sync_at")]
    private string? LastSyncAtSnake { set { if (string.IsNullOrWhiteSpace(LastSyncAt)) LastSyncAt = value; } }

    [JsonProperty("last_sync")]
    private string? LastSyncSnake { set { if (string.IsNullOrWhiteSpace(LastSyncAt)) LastSyncAt = value; } }

    [JsonProperty("lastSyncedAt")]
    private string? LastSyncedAt { set { if (string.IsNullOrWhiteSpace(LastSyncAt)) LastSyncAt = value; } }

    [JsonProperty("lastSyncTime")]
    private string? LastSyncTime { set { if (string.IsNullOrWhiteSpace(LastSyncAt)) LastSyncAt = value; } }

    [JsonProperty("sqlDatabaseName")]
    public string? SqlDatabaseName { get; set; }

    [JsonProperty("sql_database_name")]
    private string? SqlDatabaseNameSnake { set { if (string.IsNullOrWhiteSpace(SqlDatabaseName)) SqlDatabaseName = value; } }

    [JsonProperty("pendingResyncAt")]
    public string? PendingResyncAt { get; set; }

    [JsonProperty("pending_resync_at")]
    private string? PendingResyncAtSnake { set { if (string.IsNullOrWhiteSpace(PendingResyncAt)) PendingResyncAt = value; } }

    /// <summary>
    /// True as soon as any non-whitespace text is stored. The text is not parsed as a date.
    /// </summary>
    public bool HasPendingResync =>
        !string.IsNullOrWhiteSpace(PendingResyncAt);

    [JsonProperty("detailedLogsExpiresAt")]
    public string? DetailedLogsExpiresAt { get; set; }

    [JsonProperty("detailed_logs_expires_at")]
    private string? DetailedLogsExpiresAtSnake { set { if (string.IsNullOrWhiteSpace(DetailedLogsExpiresAt)) DetailedLogsExpiresAt = value; } }

    /// <summary>
    /// Picks a stable key in priority order: Id, then Ip, then way plus corporate id, then
    /// Username. For example, with Id and Ip blank, Way null and CorporateId " ABC ", the result is
    /// "ESSL:ABC". It is null only when every source is null or blank and Username is null.
    /// </summary>
    public string? DeviceKey =>
        !string.IsNullOrWhiteSpace(Id) ? Id!.Trim() :
        !string.IsNullOrWhiteSpace(Ip) ? Ip!.Trim() :
        !string.IsNullOrWhiteSpace(CorporateId) ? $"{NormalizedWay}:{CorporateId!.Trim()}" :
        Username?.Trim();

    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name))
            {
                return Name!.Trim();
            }

            if (!string.IsNullOrWhiteSpace(SerialNo))
            {
                return SerialNo!.Trim();
            }

            if (!string.IsNullOrWhiteSpace(CorporateId))
            {
                return CorporateId!.Trim();
            }

            // Returns the trimmed Ip, or "Unknown" only when Ip is null.
            return Ip?.Trim() ?? "Unknown";
        }
    }

    /// <summary>
    /// Way is tried first, then Type, then "ESSL". An empty Way is not null, so Type is skipped,
    /// and the blank result maps back to "ESSL". For example, Way null and Type " cpplus " give
    /// "CPPLUS".
    /// </summary>
    public string NormalizedWay => (Way ?? Type ?? "ESSL").Trim().ToUpperInvariant() switch
    {
        "" => "ESSL",
        var value => value
    };

    public bool IsCpPlusWay =>
        NormalizedWay is "CPPLUS" or "REALTIME";

    /// <summary>
    /// A positive Port wins. Otherwise the way decides: with Way "REALTIME" and Port 0 the result
    /// is 5005, and with Way "ESSL" it is 4370.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port : (IsCpPlusWay ? 5005 : 4370);

    /// <summary>
    /// Blank or missing names fall back to the fixed default, and any other name is trimmed.
    /// </summary>
    public string EffectiveSqlDatabaseName =>
        string.IsNullOrWhiteSpace(SqlDatabaseName)
            ? "SmartOfficedb"
            : SqlDatabaseName!.Trim();

    /// <summary>
    /// A numeric CommKey takes precedence over Pin. " 123 " gives 123, "0" gives 0 even when Pin is
    /// set, and "abc" or null falls back to Pin.
    /// </summary>
    public int EffectivePin =>
        int.TryParse(CommKey?.Trim(), out var commKeyPin)
            ? commKeyPin
            : Pin;
}

public class DiscoveredDevice
{
    public string Ip { get; set; } = null!;

    public int Port { get; set; }

    public string? Way { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// Unlike Device.EffectivePort, the way is not consulted here, so every non-positive port
    /// becomes 4370.
    /// </summary>
    public int EffectivePort => Port <= 0 ? 4370 : Port;

    public string EffectiveWay =>
        string.IsNullOrWhiteSpace(Way)
            ? "ESSL"
            : Way!.Trim().ToUpperInvariant();
}

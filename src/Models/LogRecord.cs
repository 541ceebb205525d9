/*
 * Models one attendance punch read from JSON whose field names vary by source. Private setter-only
 * aliases funnel each spelling into one value: nested "employee" or "user" objects, id fields and
 * biometric ids all feed Name and a numeric UserId. "status" and "direction" both resolve to an
 * integer Status code, and a recognised direction always outranks "status", whatever order the
 * keys arrive in. String ids are trimmed and blank values are ignored, so a later blank key never
 * erases an earlier value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalsaVia.Models;

public class LogRecord
{
    /// <summary>
    /// Set only when a direction key parses successfully. Once set, any later "status" key is
    /// ignored.
    /// </summary>
    private bool _directionWasProvided;
    private string? _biometricId;
    private string? _deviceSerialNumber;
    private string? _punchId;
    private string? _attendanceLogId;
    private string? _transactionId;
    private string? _verifyMode;
    private string? _workCode;

    [JsonProperty("deviceId")]
    public string? DeviceId { get; set; }

    [JsonProperty("device_id")]
    private string? DeviceIdSnake { set { if (string.IsNullOrWhiteSpace(DeviceId)) DeviceId = value; } }

    /// <summary>
    /// The "userId" key sets this directly. The aliases below fill it only while it is still 0 and
    /// their text parses as a long, so "externalEmpId": "E12" changes nothing.
    /// </summary>
    [JsonProperty("userId")]
    public long UserId { get; set; }

    [JsonProperty("externalEmpId")]
    private string? ExternalEmpId
    {
        set
        {
            if (UserId == 0 && long.TryParse(value, out var userId))
            {
                UserId = userId;
            }
        }
    }

    [JsonProperty("external_emp_id")]
    private string? ExternalEmpIdSnake
    {
        set
        {
            if (UserId == 0 && long.TryParse(value, out var userId))
            {
                UserId = userId;
            }
        }
    }

    [JsonProperty("employeeId")]
    private string? EmployeeId
    {
        set
        {
            if (UserId == 0 && long.TryParse(value, out var userId))
            {
                UserId = userId;
            }
        }
    }

    [JsonProperty("employee_id")]
    private string? EmployeeIdSnake
    {
        set
        {
            if (UserId == 0 && long.TryParse(value, out var userId))
            {
                UserId = userId;
            }
        }
    }

    /// <summary>
    /// Besides storing the trimmed id, every biometric spelling also seeds UserId when the id is
    /// numeric. For example, " 42 " stores "42" and sets UserId to 42 if it was 0.
    /// </summary>
    [JsonProperty("biometricId")]
    public string? BiometricId
    {
        get => _biometricId;
        set => SetBiometricId(value);
    }

    [JsonProperty("biometric_id")]
    private string? BiometricIdSnake
    {
        set => SetBiometricId(value);
    }

    [JsonProperty("biometricDeviceId")]
    private string? BiometricDeviceId
    {
        set => SetBiometricId(value);
    }

    [JsonProperty("biometric_device_id")]
    private string? BiometricDeviceIdSnake
    {
        set => SetBiometricId(value);
    }

    /// <summary>
    /// These setters go through SetIfPresent, so the last non-blank value in JSON order wins. Name
    /// and Timestamp aliases behave the opposite way and keep the first non-blank value.
    /// </summary>
    [JsonProperty("deviceSerialNumber")]
    public string? DeviceSerialNumber
    {
        get => _deviceSerialNumber;
        set => SetIfPresent(ref _deviceSerialNumber, value);
    }

    [JsonProperty("device_serial_number")]
    private string? DeviceSerialNumberSnake
    {
        set => SetIfPresent(ref _deviceSerialNumber, value);
    }

    [JsonProperty("deviceSerialNo")]
    private string? DeviceSerialNo
    {
        set => SetIfPresent(ref _deviceSerialNumber, value);
    }

    [JsonProperty("serialNo")]
    private string? SerialNo
    {
        set => SetIfPresent(ref _deviceSerialNumber, value);
    }

    [JsonProperty("serial_no")]
    private string? SerialNoSnake
    {
        set => SetIfPresent(ref _deviceSerialNumber, value);
    }

    [JsonProperty("punchId")]
    public string? PunchId
    {
        get => _punchId;
        set => SetIfPresent(ref _punchId, value);
    }

    [JsonProperty("punch_id")]
    private string? PunchIdSnake
    {
        set => SetIfPresent(ref _punchId, value);
    }

    [JsonProperty("biometricPunchId")]
    private string? BiometricPunchId
    {
        set => SetIfPresent(ref _punchId, value);
    }

    [JsonProperty("biometric_punch_id")]
    private string? BiometricPunchIdSnake
    {
        set => SetIfPresent(ref _punchId, value);
    }

    [JsonProperty("attendanceLogId")]
    public string? AttendanceLogId
    {
        get => _attendanceLogId;
        set => SetIfPresent(ref _attendanceLogId, value);
    }

    [JsonProperty("attendance_log_id")]
    private string? AttendanceLogIdSnake
    {
        set => SetIfPresent(ref _attendanceLogId, value);
    }

    [JsonProperty("logId")]
    private string? LogId
    {
        set => SetIfPresent(ref _attendanceLogId, value);
    }

    [JsonProperty("log_id")]
    private string? LogIdSnake
    {
        set => SetIfPresent(ref _attendanceLogId, value);
    }

    /// <summary>
    /// A plain "id" key feeds the attendance log id, not the user or the device.
    /// </summary>
    [JsonProperty("id")]
    private string? Id
    {
        set => SetIfPresent(ref _attendanceLogId, value);
    }

    [JsonProperty("transactionId")]
    public string? TransactionId
    {
        get => _transactionId;
        set => SetIfPresent(ref _transactionId, value);
    }

    [JsonProperty("transaction_id")]
    private string? TransactionIdSnake
    {
        set => SetIfPresent(ref _transactionId, value);
    }

    [JsonProperty("verifyMode")]
    public string? VerifyMode
    {
        get => _verifyMode;
        set => SetIfPresent(ref _verifyMode, value);
    }

    [JsonProperty("verify_mode")]
    private string? VerifyModeSnake
    {
        set => SetIfPresent(ref _verifyMode, value);
    }

    [JsonProperty("workCode")]
    public string? WorkCode
    {
        get => _workCode;
        set => SetIfPresent(ref _workCode, value);
    }

    [JsonProperty("work_code")]
    private string? WorkCodeSnake
    {
        set => SetIfPresent(ref _workCode, value);
    }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("employeeName")]
    private string? EmployeeName
    {
        set => SetName(value);
    }

    [JsonProperty("employee_name")]
    private string? EmployeeNameSnake
    {
        set => SetName(value);
    }

    [JsonProperty("userName")]
    private string? UserName
    {
        set => SetName(value);
    }

    [JsonProperty("user_name")]
    private string? UserNameSnake
    {
        set => SetName(value);
    }

    /// <summary>
    /// Nested person objects contribute a name and a user id. Values of any other token type are
    /// skipped.
    /// </summary>
    [JsonProperty("employee")]
    private JToken? Employee
    {
        set => ApplyPersonToken(value);
    }

    [JsonProperty("user")]
    private JToken? User
    {
        set => ApplyPersonToken(value);
    }

    [JsonProperty("timestamp")]
    public string? Timestamp { get; set; }

    [JsonProperty("punchTs")]
    private string? PunchTs { set { if (string.IsNullOrWhiteSpace(Timestamp)) Timestamp = value; } }

    [JsonProperty("punch_ts")]
    private string? PunchTsSnake { set { if (string.IsNullOrWhiteSpace(Timestamp)) Timestamp = value; } }

    [JsonProperty("createdAt")]
    private string? CreatedAt { set { if (string.IsNullOrWhiteSpace(Timestamp)) Timestamp = value; } }

    [JsonProperty("created_at")]
    private string? CreatedAtSnake { set { if (string.IsNullOrWhiteSpace(Timestamp)) Timestamp = value; } }

    /// <summary>
    /// Excluded from JSON under its own name. It is filled only through the "status" and
    /// "direction" setters below.
    /// </summary>
    [JsonIgnore]
    public int Status { get; set; }

    /// <summary>
    /// Parsed only while no recognised direction has been seen. Unparseable input leaves the
    /// current Status unchanged.
    /// </summary>
    [JsonProperty("status")]
    private JToken? StatusValue
    {
        set
        {
            if (!_directionWasProvided)
            {
                Status = ParseStatus(value, Status);
            }
        }
    }

    [JsonProperty("direction")]
    private string? Direction
    {
        set => ApplyDirection(value);
    }

    [JsonProperty("punchDirection")]
    private string? PunchDirection
    {
        set => ApplyDirection(value);
    }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonIgnore]
    public string? SyncStatus { get; set; }

    private void SetName(string? value)
    {
        if (string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(value))
        {
            Name = value.Trim();
        }
    }

    private void SetBiometricId(string? value)
    {
        SetIfPresent(ref _biometricId, value);

        if (UserId == 0 && long.TryParse(_biometricId, out var userId))
        {
            UserId = userId;
        }
    }

    /// <summary>
    /// Trims and stores non-blank values only, so null, empty or whitespace input never clears an
    /// existing value.
    /// </summary>
    private static void SetIfPresent(ref string? target, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target = value.Trim();
        }
    }

    private void ApplyPersonToken(JToken? token)
    {
        if (token?.Type is not JTokenType.Object)
        {
            return;
        }

        // The first key that is present wins even when its value is blank. SetName then ignores
        // that blank value, and the remaining keys are never consulted.
        SetName(
            token.Value<string>("name") ??
            token.Value<string>("fullName") ??
            token.Value<string>("full_name") ??
            token.Value<string>("employeeName") ??
            token.Value<string>("employee_name") ??
            token.Value<string>("userName") ??
            token.Value<string>("user_name"));

        if (UserId == 0)
        {
            // As with the name, only the first present id key is parsed. A non-numeric value there
            // leaves UserId at 0 without trying the other keys.
            if (long.TryParse(
                token.Value<string>("externalEmpId") ??
                token.Value<string>("external_emp_id") ??
                token.Value<string>("biometricDeviceId") ??
                token.Value<string>("biometric_device_id") ??
                token.Value<string>("userId") ??
                token.Value<string>("user_id") ??
                token.Value<string>("id"),
                out var userId))
            {
                UserId = userId;
            }
        }
    }

    private static int ParseStatus(JToken? value, int fallback)
    {
        if (value is null || value.Type is JTokenType.Null)
        {
            return fallback;
        }

        // JSON integers are taken as they are. Strings are tried as numbers first and then as
        // direction words. For example, "5" gives 5, "checkout" gives 101, and "maybe" keeps the
        // fallback.
        if (value.Type is JTokenType.Integer)
        {
            return value.Value<int>();
        }

        var raw = value.Value<string>();
        if (int.TryParse(raw, out var numeric))
        {
            return numeric;
        }

        return ParseDirection(raw, fallback);
    }

    /// <summary>
    /// Only a recognised word changes Status and sets the flag, so an unknown direction still lets
    /// "status" decide.
    /// </summary>
    private void ApplyDirection(string? value)
    {
        if (!TryParseDirection(value, out var status))
        {
            return;
        }

        Status = status;
        _directionWasProvided = true;
    }

    private static int ParseDirection(string? value, int fallback)
    {
        return TryParseDirection(value, out var status) ? status : fallback;
    }

    private static bool TryParseDirection(string? value, out int status)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            status = 0;
            return false;
        }

        // Underscores, hyphens and spaces are removed before matching, so "Check-In", "punch_out"
        // and "Break Out" normalise to CHECKIN (0), PUNCHOUT (101) and BREAKOUT (15).
        switch (value.Trim().Replace("_", "").Replace("-", "").Replace(" ", "").ToUpperInvariant())
        {
            case "IN":
            case "CHECKIN":
            case "CLOCKIN":
            case "PUNCHIN":
                status = 0;
                return true;
            case "OUT":
            case "CHECKOUT":
            case "CLOCKOUT":
            case "PUNCHOUT":
                status = 101;
                return true;
            case "BREAKIN":
            case "BREAKOUT":
            case "BREAK":
                status = 15;
                return true;
            // Unrecognised words report false. The 0 written here is only the required out value.
            default:
                status = 0;
                return false;
        }
    }
}

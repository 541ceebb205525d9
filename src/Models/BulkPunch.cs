using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalsaVia.Models
{
    /// <summary>One punch as the Crew bulk-punch API takes it.</summary>
    public class BulkPunch
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("externalEmpId")]
        public string BiometricId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Punch instant, ISO 8601 with offset.</summary>
        [JsonProperty("punchTs")]
        public string PunchTs { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        [JsonProperty("attendanceLogId")]
        public string AttendanceLogId { get; set; }

        [JsonProperty("verifyMode")]
        public string VerifyMode { get; set; }
    }

    /// <summary>Crew's answer to one bulk upload.</summary>
    public class BulkUploadResult
    {
        public int UploadedRecords { get; set; }
        public int AlreadyUploadedRecords { get; set; }
        public int FailedRecords { get; set; }
        public string ApiMessage { get; set; }
        public string Message { get; set; }
        /// <summary>Positions (in the batch sent) of the punches Crew did not take.</summary>
        public List<int> FailedIndexes { get; set; } = new List<int>();
        public bool HasFailures => FailedRecords > 0;
    }

    /// <summary>A Crew employee and the biometric id that maps device punches to them.</summary>
    public class CrewEmployee
    {
        [JsonProperty("biometricId")]
        public string BiometricId { get; set; }

        [JsonProperty("employeeId")]
        public int EmployeeId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("exited")]
        public bool Exited { get; set; }
    }
}

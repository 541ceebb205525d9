using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalsaVia.Models
{
    /// <summary>The signed-in Crew user, the active company and the user's access there.</summary>
    public class AuthSession
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public string ConnectorApiKey { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        public int EmployeeId { get; set; }
        public int TenantId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public List<TenantMembership> Tenants { get; set; } = new List<TenantMembership>();
        public bool CompanySelectionEstablished { get; set; }

        public string RoleName { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool CanManageAttendance { get; set; }
        public bool CanUseConnector { get; set; }
        public bool AccessVerified { get; set; }
        public bool IsAdmin { get; set; }

        /// <summary>Reusable at start: it has a token to use or refresh, and a company.</summary>
        public bool IsValid() =>
            (!string.IsNullOrWhiteSpace(Token) || !string.IsNullOrWhiteSpace(RefreshToken)) && CompanyId > 0;

        public void ApplyAccess(CompanyRole role)
        {
            RoleName = role.RoleName;
            IsSuperAdmin = role.IsSuperAdmin;
            CanManageAttendance = role.AttendanceWrite;
            CanUseConnector = ConnectorAccess.CanUseConnector(role);
            IsAdmin = IsSuperAdmin;
            AccessVerified = true;
        }

        public void ApplyActiveTenant(CompanyOption option)
        {
            TenantId = option.TenantId;
            CompanyId = option.CompanyId;
            UserId = option.UserId;
            EmployeeId = option.EmployeeId;
            CompanyName = option.Name;
        }
    }

    /// <summary>One company the user belongs to, as the sign-in answer lists it.</summary>
    public class TenantMembership
    {
        public int TenantId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int EmployeeId { get; set; }
        public string CompanyName { get; set; }
    }

    /// <summary>An entry of the dashboard's company picker.</summary>
    public class CompanyOption
    {
        public int TenantId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int EmployeeId { get; set; }
        public string Name { get; set; }
    }

    public class TenantCompanyEntry
    {
        public int TenantId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
    }

    /// <summary>The user's role in one company, from Crew.</summary>
    public class CompanyRole
    {
        [JsonProperty("roleName")]
        public string RoleName { get; set; }

        [JsonProperty("isSuperAdmin")]
        public bool IsSuperAdmin { get; set; }

        [JsonProperty("attendanceWrite")]
        public bool AttendanceWrite { get; set; }
    }

    public static class ConnectorAccess
    {
        /// <summary>The connector is for Super Admins and users with Attendance write.</summary>
        public static bool CanUseConnector(CompanyRole role) =>
            role != null && (role.IsSuperAdmin || role.AttendanceWrite);
    }
}

using System;

namespace JalsaVia.Services
{
    /// <summary>A Crew API call that answered with an error.</summary>
    public class ApiException : Exception
    {
        public ApiException(int? statusCode, string message, string code = null) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public int? StatusCode { get; }

        /// <summary>Crew's error code (e.g. EMPLOYEE_INACTIVE, TRIAL_EXPIRED), when it sent one.</summary>
        public string Code { get; }
    }
}

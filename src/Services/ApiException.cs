using System;

namespace JalsaVia.Services
{
    /// <summary>A Crew API call that answered with an error.</summary>
    public class ApiException : Exception
    {
        public ApiException(int? statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int? StatusCode { get; }
    }
}

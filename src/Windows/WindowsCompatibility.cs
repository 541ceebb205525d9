using System;
using System.Runtime.InteropServices;

namespace JalsaVia.Windows
{
    public static class WindowsCompatibility
    {
        /// <summary>A readable OS name, version and architecture for the startup log.</summary>
        public static string OsVersionLabel()
        {
            try
            {
                return $"{RuntimeInformation.OSDescription} ({Environment.OSVersion.Version}, {RuntimeInformation.OSArchitecture})";
            }
            catch (Exception ex)
            {
                return "unknown (" + ex.Message + ")";
            }
        }
    }
}

using System;
using System.IO;

namespace JalsaVia.Services
{
    /// <summary>
    /// Decides whether the daily background authorization re-check is due.
    /// It is due when no check has been recorded today - i.e. on the first
    /// launch of a new local calendar day. The date is kept in
    /// <c>last_auth_recheck_date.txt</c>.
    /// </summary>
    internal static class AuthRecheckGate
    {
        private static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Northwind", "JalsaVia");
        private static readonly string LastRecheckDatePath = Path.Combine(BaseDir, "last_auth_recheck_date.txt");

        /// <summary>True when no server check has been recorded today.</summary>
        public static bool IsDue()
        {
            try
            {
                if (!File.Exists(LastRecheckDatePath)) return true;
                return File.ReadAllText(LastRecheckDatePath).Trim() != DateTime.Today.ToString("yyyy-MM-dd");
            }
            catch { return true; }
        }

        public static void MarkCheckedToday()
        {
            try
            {
                Directory.CreateDirectory(BaseDir);
                File.WriteAllText(LastRecheckDatePath, DateTime.Today.ToString("yyyy-MM-dd"));
            }
            catch { }
        }
    }
}

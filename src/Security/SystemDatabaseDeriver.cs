using System;

namespace JalsaVia.Security
{
    /// <summary>The SQL database name a BIOMAX device's form gives, as Smart Office names it.</summary>
    public static class SystemDatabaseDeriver
    {
        /// <summary>The form's value for "no SQL database entered": the device then uses Smart Office's default.</summary>
        public const string EmptySqlInput = "";

        /// <summary>The name without an SP_ or DB_ prefix.</summary>
        public static string StripDbPrefix(string name)
        {
            var text = (name ?? "").Trim();
            return text.StartsWith("SP_", StringComparison.OrdinalIgnoreCase) || text.StartsWith("DB_", StringComparison.OrdinalIgnoreCase)
                ? text.Substring(3)
                : text;
        }
    }
}

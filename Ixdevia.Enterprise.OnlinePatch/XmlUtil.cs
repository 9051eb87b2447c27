using System;
using System.Globalization;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// A convenience class for parsing/formatting strings as/to types.
    /// </summary>
    public static class XmlUtil
    {
        private static readonly Log.OnlinePatchTrace Log = new Log.OnlinePatchTrace("OLP-XmlUtil", "XmlUtil");

        /// <summary>
        /// Parses the "true"/"false" string as a boolean value.
        /// </summary>
        /// <returns>Returns true/false instead of raising an exception if unable to parse</returns>
        public static bool ParseBool(string s)
        {
            // Null and empty yield false without the warning that other unparseable text gets.
            if (string.IsNullOrEmpty(s)) { return false; }
            bool result;
            // bool.TryParse ignores case and surrounding whitespace, so "True" and " false " both
            // parse.
            if (!bool.TryParse(s, out result))
            {
                Log.Warn("Could not parse \"{0}\" as bool, returning false", s);
                return false;
            }
            return result;
        }

        /// <summary>
        /// Parses the on disk DateTime string into a DateTime struct.
        /// </summary>
        /// <returns>DateTime.MinValue will be returned if the date was not parseable.</returns>
        public static DateTime ParseDateTime(string s)
        {
            if (string.IsNullOrEmpty(s)) { return DateTime.MinValue; }
            DateTime result;
            // Invariant culture matches FormatDateTime, so stored text reads back the same
            // whatever the regional settings are.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                Log.Warn("Could not parse \"{0}\" as DateTime", s);
                return DateTime.MinValue;
            }
            return result;
        }

        /// <summary>
        /// Parses the on disk time only string into a DateTime struct.
        /// </summary>
        /// <returns>DateTime.MinValue will be returned if the date was not parseable.</returns>
        public static DateTime ParseTime(string s)
        {
            if (string.IsNullOrEmpty(s)) { return DateTime.MinValue; }
            DateTime result;
            // A time-only string parses with the current date as its date part, so callers should
            // use only the time of day.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                Log.Warn("Could not parse \"{0}\" as DateTime (time only)", s);
                return DateTime.MinValue;
            }
            return result;
        }

        /// <summary>
        /// Parses the time only string into a nullable TimeSpan.
        /// </summary>
        /// <returns>The TimeSpan will be null if the time was not parseable.</returns>
        public static TimeSpan? ParseNullableTimeSpan(string s)
        {
            if (string.IsNullOrEmpty(s)) { return null; }
            DateTime result;
            // Only the exact 24-hour "HH:mm:ss" layout written by FormatNullableTimeSpan is
            // accepted. "7:05:00" without the leading zero yields null, and nothing is logged.
            if (!DateTime.TryParseExact(s, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return null;
            }
            // Only the time of day is kept, so the result is always under 24 hours.
            return result.TimeOfDay;
        }

        /// <summary>
        /// Parses the on disk int string into a int struct.
        /// </summary>
        /// <returns>0 will be returned if the int was not parseable.</returns>
        public static int ParseInt(string s)
        {
            if (string.IsNullOrEmpty(s)) { return 0; }
            int result;
            // Values outside the int range, such as "3000000000", fail to parse and yield 0.
            if (!int.TryParse(s, out result))
            {
                Log.Warn("Could not parse \"{0}\" as int", s);
                return 0;
            }
            return result;
        }

        /// <summary>
        /// Parses the on disk long string into a long struct.
        /// </summary>
        /// <returns>0 will be returned if the long was not parseable.</returns>
        public static long ParseLong(string s)
        {
            if (string.IsNullOrEmpty(s)) { return 0; }
            long result;
            if (!long.TryParse(s, out result))
            {
                Log.Warn("Could not parse \"{0}\" as long", s);
                return 0;
            }
            return result;
        }

        /// <summary>
        /// Parses the on disk GUID string into a GUID.
        /// </summary>
        /// <returns>Empty Guid will be returned if the GUID is not parseable.</returns>
        public static Guid ParseGuid(string s)
        {
            try
            {
                // Null and empty short-circuit. The Guid constructor throws FormatException on
                // other malformed text, and that is mapped to Guid.Empty.
                return string.IsNullOrEmpty(s) ? Guid.Empty : new Guid(s);
            }
            catch (FormatException) { return Guid.Empty; }
        }

        /// <summary>
        /// Parses the on disk version string into a Version struct.
        /// </summary>
        /// <returns>Version "0.0.0.0" will be returned if the version string is empty.</returns>
        public static Version ParseVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) { s = "0.0.0.0"; }
            return new Version(s);
        }

        /// <summary>
        /// Parses the on disk patch status code string into a PatchStatusCode enum.
        /// </summary>
        /// <returns>Unknown patch status code will be returned if the patch status code was not parseable.</returns>
        public static PatchStatusCode ParsePatchStatus(string value)
        {
            // Enum.IsDefined compares the string against member names with case sensitivity, so
            // only exact names pass. A numeric string such as "2" yields Unknown.
            if (value != null && Enum.IsDefined(typeof(PatchStatusCode), value))
            {
                return (PatchStatusCode)Enum.Parse(typeof(PatchStatusCode), value, true);
            }
            return PatchStatusCode.Unknown;
        }

        /// <summary>
        /// Formats bool value as string.
        /// </summary>
        public static string FormatBool(bool value)
        {
            // Lowercase is written explicitly; bool.ToString would produce "True".
            return value ? "true" : "false";
        }

        /// <summary>
        /// Formats DateTime value as (local time) string.
        /// </summary>
        public static string FormatDateTime(DateTime value)
        {
            // The invariant general format writes month/day/year with 24-hour time and no time
            // zone or Kind, so the value reads back as unspecified Kind.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats DateTime.TimeOfDay value as (local time) string.
        /// </summary>
        public static string FormatTime(DateTime value)
        {
            // In invariant culture "t" is the short time "HH:mm", so seconds are not written.
            return value.ToString(@"t", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats int value as string.
        /// </summary>
        public static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats long value as string.
        /// </summary>
        public static string FormatLong(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats version as string.
        /// </summary>
        public static string FormatVersion(Version value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Formats GUID as string (hyphenated digits format e.g. "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX").
        /// </summary>
        public static string FormatGuid(Guid value)
        {
            // "D" gives 36 lowercase characters with hyphens and no braces.
            return value.ToString("D");
        }

        /// <summary>
        /// Formats patch status code value as string.
        /// </summary>
        public static string FormatPatchStatus(PatchStatusCode value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Formats nullable timespan as time string.
        /// </summary>
        public static string FormatNullableTimeSpan(TimeSpan? value)
        {
            if (!value.HasValue) { return null; }
            // Days are dropped, so 1.02:03:04 formats as "02:03:04". This matches the "HH:mm:ss"
            // layout that ParseNullableTimeSpan reads.
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}",
                value.Value.Hours, value.Value.Minutes, value.Value.Seconds);
        }
    }
}

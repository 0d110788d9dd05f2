using System;

namespace Welravia.Library.Utils
{
    /// <summary>
    /// General value conversion helpers
    /// </summary>
    public static class CLibraryUtils
    {
        /// <summary>
        /// The value as a string, or "" when null
        /// </summary>
        public static string ForceString(object value)
        {
            return ForceString(value, "");
        }

        /// <summary>
        /// The value as a string, or the default when null
        /// </summary>
        public static string ForceString(object value, string defaultValue)
        {
            if (value == null)
                return defaultValue;

            return value.ToString();
        }

        /// <summary>
        /// The value as a long, or the default when it is not a whole number
        /// </summary>
        public static long ForceLng(object value, long defaultValue)
        {
            long _ret;

            // Decimals such as "1.5", values outside the long range, and null all give the
            // default.
            if (long.TryParse(ForceString(value).Trim(), out _ret))
                return _ret;

            return defaultValue;
        }
    }
}

// Stand-in for the Alvotor utilities' string extensions (Alvotor.Utilities.Extensions), written
// from the calls in src/. It is not that library.
using System;

namespace Alvotor.Utilities.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The enum member named by the string; the default for a null, empty or undefined name.
        /// </summary>
        public static TEnum TryParse<TEnum>(this string value, TEnum defaultValue, bool ignoreCase) where TEnum : struct, Enum
        {
            TEnum result;
            if (string.IsNullOrEmpty(value) || !Enum.TryParse(value, ignoreCase, out result) || !Enum.IsDefined(typeof(TEnum), result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Substring(start, length), or the default when the range is outside the string.
        /// </summary>
        public static string SafeSubstring(this string value, int start, int length, string defaultValue)
        {
            if (value == null || start < 0 || length < 0 || start + length > value.Length)
            {
                return defaultValue;
            }
            return value.Substring(start, length);
        }

        /// <summary>
        /// Substring(start), or the default when start is outside the string.
        /// </summary>
        public static string SafeSubstring(this string value, int start, string defaultValue)
        {
            if (value == null || start < 0 || start > value.Length)
            {
                return defaultValue;
            }
            return value.Substring(start);
        }
    }
}

/*
 * Parses enum names case-insensitively; blank or unrecognised text yields the enum's default value
 * instead of an exception.
 */
using System;

namespace DorbeRex.Search
{
    public static class EnumHelper
    {
        public static T Parse<T>(string value) where T: struct
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return default;
            }
            return Enum.TryParse(value, true, out T result) ? result : default;
        }
    }
}

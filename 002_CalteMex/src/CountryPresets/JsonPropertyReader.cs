/*
 * Static helpers that read optional properties from a JsonElement, turning an absent property, a
 * JSON null or blank text into null, and trimming text. The numeric readers go through GetString,
 * so a value written as a JSON number or as a quoted string both parse. The GetFirst variants try
 * the given names in order and return the first usable value.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace CountryPresets
{
    internal static class JsonPropertyReader
    {
        public static string? GetString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
                return null;

            if (value.ValueKind == JsonValueKind.Null)
                return null;

            // ToString gives the raw text of a number and the plain value of a string.
            var stringValue = value.ToString();

            return string.IsNullOrWhiteSpace(stringValue)
                ? null
                : stringValue.Trim();
        }

               public static string? GetFirstString(JsonElement element, params string[] propertyNames)
               {
                    foreach (var propertyName in propertyNames)
                    {
                         var value = GetString(element, propertyName);
                         if (!string.IsNullOrWhiteSpace(value))
                              return value;
                    }

                    return null;
               }

        public static long? GetLong(JsonElement element, string propertyName)
        {
            var value = GetString(element, propertyName);

            if (string.IsNullOrWhiteSpace(value))
                return null;

            // NumberStyles.Integer allows surrounding whitespace and a sign but no decimal point,
            // so "12.0" and values beyond the long range give null.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
                ? result
                : null;
        }

        /// <summary>
        /// A name whose value is present but does not parse is skipped, and the next name is tried.
        /// </summary>
        public static long? GetFirstLong(JsonElement element, params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                var value = GetLong(element, propertyName);
                if (value.HasValue)
                    return value;
            }

            return null;
        }

        public static double? GetDouble(JsonElement element, string propertyName)
        {
            var value = GetString(element, propertyName);

            if (string.IsNullOrWhiteSpace(value))
                return null;

            // NumberStyles.Float accepts a decimal point and an exponent with invariant culture,
            // so "1.5e3" parses but "1,5" gives null.
            return double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result)
                ? result
                : null;
        }
    }
}

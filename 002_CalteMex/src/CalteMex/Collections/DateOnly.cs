// DateOnly is a type of .NET 6 and later that neither .NET Framework 4.8 nor Polyfill has; this is
// the part of it that the program calls (a collection's acquisition date, date text in exports).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly
{
    private readonly DateTime _date;

    private DateOnly(DateTime date) => _date = date.Date;

    /// <summary>
    /// Like .NET's DateOnly, text that carries a time of day is not read as a date.
    /// </summary>
    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        result = default;
        if (s is null || s.IndexOf(':') >= 0 ||
            !DateTime.TryParse(s, provider, style, out DateTime parsed) ||
            parsed.TimeOfDay != TimeSpan.Zero)
            return false;

        result = new DateOnly(parsed);
        return true;
    }

    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);

    /// <summary>
    /// Writes "yyyy-MM-dd", as System.Text.Json does for DateOnly on .NET.
    /// </summary>
    private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string? text = reader.GetString();
            if (text is null || !DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                throw new JsonException("The value is not a date in yyyy-MM-dd form.");

            return new DateOnly(date);
        }

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}

/*
 * Title bar text alignment choices, written to JSON as member names rather than numbers.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserControlTitleBarTextAlignment
{
    Left,

    Center,

    Right
}

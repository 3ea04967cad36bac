/*
 * Dropdown kinds, written to JSON as names. Simple, the default value, uses Label; Complex uses
 * per-column Fields.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DropdownMode
{
    Simple,
    Complex
}

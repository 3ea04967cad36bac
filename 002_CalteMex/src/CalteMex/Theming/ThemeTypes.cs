using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalteMex.Theming;

/// <summary>
/// Application themes. Built-in ones take their colours from ThemeAssets/BuiltInThemes.json;
/// Custom is the user's own profile and is never listed as a built-in entry.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CalteMexTheme
{
    [Description("Regular Windows")]
    RegularWindows = 0,

    [Description("CalteMex Graphite")]
    CalteMexGraphite = 1,

    [Description("Custom")]
    Custom = 100
}

/// <summary>How a theme image fills its control; the values match ImageLayout.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ThemeImageLayout
{
    None = 0,
    Tile = 1,
    Center = 2,
    Stretch = 3,
    Zoom = 4
}

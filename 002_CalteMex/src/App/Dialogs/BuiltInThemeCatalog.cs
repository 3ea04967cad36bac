/*
 * Loads the built-in theme list once from a JSON file beside the executable and caches it under a
 * lock until ClearCache. Each usable file entry is copied and normalised. Every non-Custom enum
 * value the file does not supply gets a fallback profile that uses Windows colours. The list is
 * sorted by Order, then by name. FindProfile, GetDefaultProfile and GetProfileByDarkness all read
 * this cached list and return a Clone(false) of a profile rather than the cached instance.
 * DefaultCustomTemplateTheme depends on a field that only the load sets.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using CalteMex.Theming;
using FreePreview;

namespace App.Dialogs;

internal static class ThemeCatalog
{
    /// <summary>
    /// Guards the lazy load in All and the reset in ClearCache.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Null before the first read of All and after ClearCache.
    /// </summary>
    private static IReadOnlyList<ThemeEntry>? _entries;
    /// <summary>
    /// Replaced during LoadEntries only when the file names a defined value other than Custom;
    /// otherwise it stays RegularWindows.
    /// </summary>
    private static CalteMexTheme _defaultCustomTemplate = CalteMexTheme.RegularWindows;

    /// <summary>
    /// Built from AppContext.BaseDirectory, so the lookup does not depend on the current working
    /// directory.
    /// </summary>
    private static string DefinitionPath => Path.Combine(AppContext.BaseDirectory, "ThemeAssets", "BuiltInThemes.json");

    public static IReadOnlyList<ThemeEntry> All
    {
        get
        {
            lock (SyncRoot)
            {
                // The load runs once per cache lifetime; callers that arrive together wait on the
                // lock and then share one list.
                return _entries ??= LoadEntries();
            }
        }
    }

    /// <summary>
    /// Custom is never added to the list, so asking for it always produces a fallback profile named
    /// after that theme.
    /// </summary>
    public static ThemeProfile FindProfile(CalteMexTheme theme) =>
        (All.FirstOrDefault(item => item.Theme == theme)?.Profile ?? CreateSafeFallbackProfile(theme)).Clone(false);

    public static CalteMexTheme DefaultCustomTemplateTheme
    {
        get
        {
            // Reading All first makes LoadEntries run, which can change _defaultCustomTemplate;
            // without it the field could be read before the file's value is applied.
            _ = All;
            return All.Any(item => item.Theme == _defaultCustomTemplate)
                ? _defaultCustomTemplate
                : All.FirstOrDefault(item => item.Theme != CalteMexTheme.RegularWindows)?.Theme ?? CalteMexTheme.RegularWindows;
        }
    }

    public static ThemeProfile GetDefaultProfile()
    {
        // If no entry matches, it takes the first non-RegularWindows entry in sort order, then any
        // entry, then a generic fallback profile when the list is empty.
        var entry = All.FirstOrDefault(item => item.Theme == DefaultCustomTemplateTheme)
            ?? All.FirstOrDefault(item => item.Theme != CalteMexTheme.RegularWindows)
            ?? All.FirstOrDefault();
        return (entry?.Profile ?? ThemeProfile.CreateFallbackProfile()).Clone(false);
    }

    public static ThemeProfile GetProfileByDarkness(bool dark)
    {
        // Takes the first entry in sort order whose IsDark matches; if none matches, it takes the
        // first entry whatever its darkness.
        var entry = All.FirstOrDefault(item => item.Profile.IsDark == dark)
            ?? All.FirstOrDefault();
        return (entry?.Profile ?? ThemeProfile.CreateFallbackProfile()).Clone(false);
    }

    /// <summary>
    /// Enum.IsDefined rejects integers cast to the enum that name no member.
    /// </summary>
    public static bool IsSelectableTheme(CalteMexTheme theme) =>
        theme != CalteMexTheme.Custom && Enum.IsDefined(typeof(CalteMexTheme), theme);

    /// <summary>
    /// Also resets the default template, so a value from an earlier file does not survive the
    /// reload that the next All access triggers.
    /// </summary>
    public static void ClearCache()
    {
        lock (SyncRoot)
        {
            _entries = null;
            _defaultCustomTemplate = CalteMexTheme.RegularWindows;
        }
    }

    private static IReadOnlyList<ThemeEntry> LoadEntries()
    {
        // Keyed by theme, so a later duplicate entry in the file overwrites an earlier one.
        var values = new Dictionary<CalteMexTheme, ThemeEntry>();

        try
        {
            if (File.Exists(DefinitionPath))
            {
                var json = File.ReadAllText(DefinitionPath);
                // Lenient parsing: property names match in any case, and trailing commas and
                // comments are accepted.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };
                var document = JsonSerializer.Deserialize<ThemeDefinitionFile>(json, options);
                if (document is not null
                    && document.DefaultCustomTemplate != CalteMexTheme.Custom
                    && Enum.IsDefined(typeof(CalteMexTheme), document.DefaultCustomTemplate))
                {
                    _defaultCustomTemplate = document.DefaultCustomTemplate;
                }
                foreach (var entry in document?.Themes ?? Enumerable.Empty<ThemeEntry>())
                {
                    // Entries with Custom, an undefined theme or a null Profile are dropped
                    // silently.
                    if (entry.Theme != CalteMexTheme.Custom && Enum.IsDefined(typeof(CalteMexTheme), entry.Theme) && entry.Profile is not null)
                    {
                        // The profile is normalised and stored as a copy, not the deserialized
                        // instance.
                        var profile = entry.Profile.Clone(false);
                        NormalizeProfileIdentity(profile, entry.Theme);
                        values[entry.Theme] = new ThemeEntry
                        {
                            Theme = entry.Theme,
                            Order = entry.Order,
                            Profile = profile
                        };
                    }
                }
            }
        }
        catch
        {
            // A damaged or missing definition file still leaves a predictable
            // neutral fallback rather than preventing startup.
        }

        // Entries added before any exception are kept. This loop then fills in every non-Custom
        // enum value that is still absent.
        var fallbackIndex = 0;
        foreach (CalteMexTheme theme in Enum.GetValues<CalteMexTheme>())
        {
            if (theme == CalteMexTheme.Custom)
            {
                continue;
            }

            if (!values.ContainsKey(theme))
            {
                values[theme] = new ThemeEntry
                {
                    Theme = theme,
                    Order = 10000 + fallbackIndex++,
                    Profile = CreateSafeFallbackProfile(theme)
                };
            }
        }

        // Ties in Order are broken by profile name, ignoring case under the current culture.
        return values.Values
            .OrderBy(item => item.Order)
            .ThenBy(item => item.Profile.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Fills a blank Id or Name from the theme and turns null strings into empty ones. It picks a
    /// layout when an image path is set but its layout is None: Zoom for the MDI background, and
    /// Stretch for the texture only when UseTextureOnUserControls is on.
    /// </summary>
    private static void NormalizeProfileIdentity(ThemeProfile profile, CalteMexTheme theme)
    {
        if (string.IsNullOrWhiteSpace(profile.Id))
        {
            // The Id becomes the enum member name in lower case with a "builtin-" prefix.
            profile.Id = "builtin-" + theme.ToString().ToLowerInvariant();
        }

        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            profile.Name = GetThemeName(theme);
        }

        profile.Description ??= string.Empty;
        profile.TextureImagePath ??= string.Empty;
        profile.MdiBackgroundImagePath ??= string.Empty;

        if (!string.IsNullOrWhiteSpace(profile.MdiBackgroundImagePath)
            && profile.MdiBackgroundLayout == ThemeImageLayout.None)
        {
            profile.MdiBackgroundLayout = ThemeImageLayout.Zoom;
        }

        if (profile.UseTextureOnUserControls
            && !string.IsNullOrWhiteSpace(profile.TextureImagePath)
            && profile.TextureLayout == ThemeImageLayout.None)
        {
            profile.TextureLayout = ThemeImageLayout.Stretch;
        }

        // Round-trips the profile through ThemePalette, so the stored values match what the
        // palette produces from this profile.
        ThemePalette.FromProfile(profile).ApplyToProfile(profile);
    }

    private static ThemeProfile CreateSafeFallbackProfile(CalteMexTheme theme)
    {
        var profile = ThemeProfile.CreateFallbackProfile();
        profile.Id = "builtin-" + theme.ToString().ToLowerInvariant();
        profile.Name = GetThemeName(theme);
        profile.Description = "The built-in theme definition could not be loaded. CalteMex is using Windows colours as a safe fallback.";
        return profile;
    }

    /// <summary>
    /// Uses the member's [Description] text when present; otherwise, or when GetMember finds
    /// nothing, the enum's ToString.
    /// </summary>
    private static string GetThemeName(CalteMexTheme theme) =>
        typeof(CalteMexTheme).GetMember(theme.ToString()).FirstOrDefault()
            ?.GetCustomAttribute<DescriptionAttribute>()
            ?.Description ?? theme.ToString();

    private sealed class ThemeDefinitionFile
    {
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// If the JSON omits this property it stays at the enum's zero value, which then goes
        /// through the same Custom and IsDefined checks.
        /// </summary>
        public CalteMexTheme DefaultCustomTemplate { get; set; }

        public List<ThemeEntry> Themes { get; set; } = new();
    }
}

/// <summary>
/// Serves both as an element of the JSON Themes array and as a cached list item.
/// </summary>
internal sealed class ThemeEntry
{
    public CalteMexTheme Theme { get; set; }

    public int Order { get; set; }

    public ThemeProfile Profile { get; set; } = new();
}

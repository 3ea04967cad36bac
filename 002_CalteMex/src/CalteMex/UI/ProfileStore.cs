/*
 * Combines the built-in section profiles with custom profiles stored as a JSON file in per-user
 * storage, and writes the custom ones back. Loading cleans up each stored profile, marks it as
 * custom, gives it a fresh "custom:" id if its id lacks that prefix, and drops repeated ids. Files
 * below version 2 are also migrated and rewritten. Resolve checks built-ins first and then custom
 * profiles, which are read from the file again on every call.
 */
using System.Text.Json;

namespace CalteMex.UI;

/// <summary>
/// Loads and writes custom section profile definitions.
/// </summary>
public static class ProfileStore
{
    public static string DefaultPath => Storage.CalteMexUserStorage.GetCurrentUserFilePath("profiles.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private sealed class ProfileFile
    {
        /// <summary>
        /// A file with no Version property keeps this default of 2, so only an explicit lower
        /// version triggers migration.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<ProfileDefinition> Profiles { get; set; } = new();
    }

    public static IReadOnlyList<ProfileDefinition> LoadAllProfiles(string? path = null)
    {
        var profiles = new List<ProfileDefinition>();
        // Built-ins always come first in the combined list, followed by whatever custom profiles
        // load.
        profiles.AddRange(ProfileCatalog.BuiltIns.Select(d => d.Clone(false)));
        profiles.AddRange(LoadCustomProfiles(path));
        return profiles;
    }

    public static List<ProfileDefinition> LoadCustomProfiles(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (!Storage.SharedJsonFileStore.TryReadText(path, out string? json))
                return new List<ProfileDefinition>();
            // An empty string makes Deserialize throw, and the general catch below turns that into
            // an empty list.
            json ??= string.Empty;
            var file = JsonSerializer.Deserialize<ProfileFile>(json, JsonOptions) ?? new ProfileFile();
            var result = new List<ProfileDefinition>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool migrate = file.Version < 2;
            foreach (var profile in file.Profiles ?? new List<ProfileDefinition>())
            {
                profile.Normalize();
                profile.IsBuiltIn = false;
                profile.LegacyProfile = null;
                // Migration adds the MacrostratMap section to each profile that has GpsForm
                // enabled.
                if (migrate && profile.EnabledSectionKeys.Contains("GpsForm"))
                    profile.EnabledSectionKeys.Add("MacrostratMap");
                // For example, the id "field" becomes "custom:" followed by 32 hex digits.
                if (!profile.Id.StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
                    profile.Id = "custom:" + Guid.NewGuid().ToString("N");
                // The first occurrence wins, compared without case, so "custom:A" and "custom:a"
                // collapse to one entry.
                if (ids.Add(profile.Id))
                    result.Add(profile);
            }
            // Persist the migrated list once. If the copy is unwritable,
            // keep the in-memory migration.
            if (migrate)
            {
                // The saved file carries Version 2, so the next load skips migration.
                try { SaveCustomProfiles(result, path); }
                catch { }
            }
            return result;
        }
        catch (Storage.SharedStorageUnavailableException)
        {
            // Callers must distinguish an unavailable network store from an empty custom-profile list.
            throw;
        }
        catch
        {
            return new List<ProfileDefinition>();
        }
    }

    public static void SaveCustomProfiles(IEnumerable<ProfileDefinition> profiles, string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = new ProfileFile
        {
            Profiles = profiles
                .Where(d => !d.IsBuiltIn)
                .Select(d => { d = d.Clone(false); d.IsBuiltIn = false; d.LegacyProfile = null; d.Normalize(); return d; })
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
        };
        string serialized = JsonSerializer.Serialize(file, JsonOptions);
        Storage.SharedJsonFileStore.WriteJsonText(path, serialized, true, true);
    }

    public static ProfileDefinition Resolve(string? profileId, UserProfile fallbackProfile = UserProfile.Beginner)
    {
        var builtIn = ProfileCatalog.FindBuiltIn(profileId);
        if (builtIn != null)
            return builtIn;
        // This rereads the file, so an unavailable shared store surfaces here as an exception.
        var custom = LoadCustomProfiles().FirstOrDefault(d => string.Equals(d.Id, profileId, StringComparison.OrdinalIgnoreCase));
        return custom?.Clone(false) ?? ProfileCatalog.GetBuiltIn(fallbackProfile);
    }

    public static string NormalizeProfileId(string? profileId, UserProfile fallbackProfile)
        => Resolve(profileId, fallbackProfile).Id;

    public static string CreateUniqueName(string desiredName, IEnumerable<ProfileDefinition> profiles, string? excludedId = null)
    {
        var baseName = string.IsNullOrWhiteSpace(desiredName) ? "Custom profile" : desiredName.Trim();
        // excludedId leaves out the profile being renamed, so it can keep its own name.
        var names = new HashSet<string>(profiles.Where(d => !string.Equals(d.Id, excludedId, StringComparison.OrdinalIgnoreCase)).Select(d => d.Name), StringComparer.CurrentCultureIgnoreCase);
        if (!names.Contains(baseName))
            return baseName;
        // If "Field" and "Field 2" are both taken, the result is "Field 3".
        int n = 2;
        while (names.Contains(baseName + " " + n)) n++;
        return baseName + " " + n;
    }
}

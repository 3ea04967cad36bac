/*
 * Round-trips the profile and preference files through ProfileStore and PreferencesStore on
 * temporary paths. One case saves a built-in and a custom profile together and reads back only the
 * custom one. Another writes a version 1 file by hand and expects it to be migrated on load. The
 * last feeds a cut-off preferences file and expects defaults instead of an error.
 */
using CalteMex.UI;

namespace CalteMex.Tests.Taxonomy;

public class ProfileStoreTests
{
    [Fact]
    public void CustomProfilesAreSavedAndLoadedBack()
    {
        // The folder is not created here, so saving must create the parent directory of the path
        // itself; the cleanup checks Exists in case it never got that far.
        string folder = Path.Combine(Path.GetTempPath(), "p7-prof-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "profiles.json");
        try
        {
            var custom = new ProfileDefinition { Name = "Trench", EnabledSectionKeys = { "GpsForm", "Taxonomy" } };
            ProfileDefinition builtIn = ProfileCatalog.GetBuiltIn(UserProfile.Museum);

            ProfileStore.SaveCustomProfiles(new[] { builtIn, custom }, path);
            List<ProfileDefinition> loaded = ProfileStore.LoadCustomProfiles(path);

            // Built-in profiles are never written to the custom file.
            ProfileDefinition profile = Assert.Single(loaded);
            Assert.Equal(custom.Id, profile.Id);
            Assert.Equal("Trench", profile.Name);
            // The keys were saved in their original case, yet they match keys in different case,
            // so the loaded set compares keys case-insensitively.
            Assert.True(profile.EnabledSectionKeys.SetEquals(new[] { "gpsform", "TAXONOMY" }));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void VersionOneFileIsMigratedAndForeignIdsReplaced()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-prof-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "profiles.json");
        try
        {
            // A version 1 file whose only profile uses a builtin: Id and enables just GpsForm.
            File.WriteAllText(path, "{\"Version\":1,\"Profiles\":[{\"Id\":\"builtin:museum\",\"Name\":\"Mine\",\"EnabledSectionKeys\":[\"GpsForm\"]}]}");

            ProfileDefinition profile = Assert.Single(ProfileStore.LoadCustomProfiles(path));

            // A loaded custom profile never keeps a built-in Id; it is given a new custom: Id.
            Assert.StartsWith("custom:", profile.Id);
            // Migration to version 2 adds MacrostratMap to the enabled section keys.
            Assert.Contains("MacrostratMap", profile.EnabledSectionKeys);
            // The migration is written back once, as version 2.
            Assert.Contains("\"Version\": 2", File.ReadAllText(path));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void TruncatedPreferencesFileLoadsAsBeginnerDefaults()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-prof-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "user-preferences.json");
        try
        {
            // As an interrupted write leaves it.
            File.WriteAllText(path, "{\"Profile\":2,\"EnabledSectionKeys\":[\"GpsForm\"");

            // A parse failure returns defaults rather than throwing: the Profile value 2 in the
            // file is not kept, and the section set version is the current one.
            UserPreferences prefs = PreferencesStore.LoadOrDefault(path);

            Assert.Equal(UserProfile.Beginner, prefs.Profile);
            Assert.Equal(PreferencesStore.CurrentSectionSetVersion, prefs.SectionSetVersion);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalteMex.Storage;

namespace CalteMex.UI;

/// <summary>
/// Handles reading and writing user preferences as a JSON file in the current user's storage folder,
/// migrating older files so that newly introduced sections are enabled once.
/// </summary>
public static class PreferencesStore
{
    /// <summary>
    /// Loaded files always end at this version, and the last migration step compares against it.
    /// </summary>
    public const int CurrentSectionSetVersion = 13;
    public static string DefaultPath =>
        CalteMexUserStorage.GetCurrentUserFilePath("user-preferences.json");

    public static bool HasSavedPreferences(string? path = null)
    {
        path ??= DefaultPath;
        // A file holding only whitespace counts as no saved preferences.
        return SharedJsonFileStore.TryReadText(path, out string text, true) && !string.IsNullOrWhiteSpace(text);
    }

    public static void Save(UserPreferences prefs, string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Resolving here as well stores the canonical id and keeps the legacy Profile matching it,
        // whatever the caller set.
        var profile = ProfileStore.Resolve(prefs.ProfileId, prefs.Profile);
        prefs.ProfileId = profile.Id;
        if (profile.LegacyProfile.HasValue)
        {
            prefs.Profile = profile.LegacyProfile.Value;
        }

        // A null set is written as an empty one, and the copy merges entries that differ only in
        // case.
        prefs.EnabledSectionKeys = new System.Collections.Generic.HashSet<string>(
            prefs.EnabledSectionKeys ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        string json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
        SharedJsonFileStore.WriteJsonText(path, json);
    }

    public static UserPreferences LoadOrDefault(string? path = null)
    {
        path ??= DefaultPath;
        // A file that cannot be read yields Beginner defaults already at the current version, so
        // no migration runs and nothing is written until Save is called.
        if (!SharedJsonFileStore.TryReadText(path, out string json, true))
        {
            return new UserPreferences
            {
                Profile = UserProfile.Beginner,
                EnabledSectionKeys = SectionCatalog.DefaultSet(UserProfile.Beginner),
                SectionSetVersion = CurrentSectionSetVersion
            };
        }

        json ??= string.Empty;
        // Checked on the raw text so that a file written before the property existed never keeps
        // whatever deserialization leaves in ProfileId. Such a file gets the built-in id for its
        // legacy Profile instead.
        bool hasExplicitProfileId = json.Contains("\"ProfileId\"", StringComparison.OrdinalIgnoreCase);
        UserPreferences? loaded;
        try
        {
            loaded = JsonSerializer.Deserialize<UserPreferences>(json);
        }
        catch (JsonException)
        {
            // Empty, whitespace-only or incomplete text is treated like a file that cannot be read.
            return new UserPreferences
            {
                Profile = UserProfile.Beginner,
                EnabledSectionKeys = SectionCatalog.DefaultSet(UserProfile.Beginner),
                SectionSetVersion = CurrentSectionSetVersion
            };
        }
        // A JSON literal null deserializes to null; a fresh instance lets the rest of the method
        // run on default values.
        UserPreferences prefs = loaded ?? new UserPreferences();
        if (!hasExplicitProfileId || string.IsNullOrWhiteSpace(prefs.ProfileId))
        {
            prefs.ProfileId = ProfileCatalog.GetBuiltInId(prefs.Profile);
        }

        // The profile-specific steps below match on LegacyProfile, so a profile that resolves
        // without one gains only SpecimenQrMobileAccess, which every profile receives.
        ProfileDefinition profile = ProfileStore.Resolve(prefs.ProfileId, prefs.Profile);
        prefs.ProfileId = profile.Id;
        if (profile.LegacyProfile.HasValue)
        {
            prefs.Profile = profile.LegacyProfile.Value;
        }

        // Migrate older files (or newly-added section keys) into the canonical set.
        if (prefs.EnabledSectionKeys == null || prefs.EnabledSectionKeys.Count == 0)
        {
            // An absent or empty set takes the resolved profile's own sections.
            prefs.EnabledSectionKeys = new System.Collections.Generic.HashSet<string>(profile.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Rebuilt with a case-insensitive comparer so the Contains check and the Add calls
            // below treat keys differing only in case as one key. A set read from JSON does not
            // carry this comparer.
            prefs.EnabledSectionKeys = new System.Collections.Generic.HashSet<string>(prefs.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase);
        }

        // Steps run in order, and each raises the version by one, so an older file passes through
        // every later step. For example, a version 9 Museum file gains AcquisitionDetails,
        // Preparation and MatrixSupport at 10, WorkItems at 11, SpecimenQrMobileAccess at 12, and
        // nothing at 13. It ends at 13 after four saves.
        if (prefs.SectionSetVersion < 1)
        {
            // Users who had the GPS form enabled get the Map section added once
            // so it doesn't silently disappear on the next run.
            if (prefs.EnabledSectionKeys.Contains("GpsForm"))
                prefs.EnabledSectionKeys.Add("MacrostratMap");
            prefs.SectionSetVersion = 1;
            // Saving after each step means a failed save leaves the last persisted version, so the
            // next load repeats only the unsaved steps. Re-adding a key already in the set changes
            // nothing. A failed save is swallowed, and the migrated preferences are still
            // returned.
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 2)
        {
            // Add the rock / mineral properties step into the user's enabled set for
            // these profiles so existing users don't lose the section silently.
            if (profile.LegacyProfile is UserProfile.Beginner or UserProfile.FieldCollector
                or UserProfile.Geologist or UserProfile.Research or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("RockMineralProperties");
            prefs.SectionSetVersion = 2;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 3)
        {
            // Add the secondary fossils step into the user's enabled set for these
            // profiles so existing users don't lose the section silently.
            if (profile.LegacyProfile is UserProfile.Beginner or UserProfile.FieldCollector
                or UserProfile.Geologist or UserProfile.Research or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("SecondaryFossils");
            prefs.SectionSetVersion = 3;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 4)
        {
            // Add the collection location step into the user's enabled set for these
            // profiles so existing users don't lose the section silently. Bump
            // the section-set version either way so the migration runs once.
            if (profile.LegacyProfile is UserProfile.Museum or UserProfile.PrepConservationSpecialist
                or UserProfile.BulkDigitization or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("CollectionLocation");
            prefs.SectionSetVersion = 4;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 5)
        {
            // Add the specimen structure step into the user's enabled set for these
            // profiles so existing users don't lose the section silently.
            if (profile.LegacyProfile is UserProfile.Beginner or UserProfile.FieldCollector
                or UserProfile.Geologist or UserProfile.Research or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("SpecimenStructure");
            prefs.SectionSetVersion = 5;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 6)
        {
            // Add the identification history step into the user's enabled set for
            // these profiles so existing users don't lose the section silently.
            if (profile.LegacyProfile is UserProfile.Beginner or UserProfile.FieldCollector
                or UserProfile.Geologist or UserProfile.MuseumRegistrarCollectionsManager
                or UserProfile.Research or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("IdentificationHistory");
            prefs.SectionSetVersion = 6;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 7)
        {
            // Add the type specimen information step for Field Collector, Geologist
            // and Administrator users.
            if (profile.LegacyProfile is UserProfile.FieldCollector or UserProfile.Geologist
                or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("TypeSpecimenInformation");
            prefs.SectionSetVersion = 7;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 8)
        {
            // Add the advanced georeference metadata step for Serious Collector,
            // Museum, Research, Field Collector, Citizen Science Contributor,
            // Geologist, and Administrator users.
            if (profile.LegacyProfile is UserProfile.SeriousCollector or UserProfile.Museum
                or UserProfile.Research or UserProfile.FieldCollector
                or UserProfile.CitizenScienceContributor or UserProfile.Geologist
                or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("AdvancedGeoreferenceMetadata");
            prefs.SectionSetVersion = 8;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 9)
        {
            // Add the verbatim original label information step for Beginner,
            // Field Collector, Geologist, and Administrator users.
            if (profile.LegacyProfile is UserProfile.Beginner or UserProfile.FieldCollector
                or UserProfile.Geologist or UserProfile.Administrator)
                prefs.EnabledSectionKeys.Add("VerbatimOriginalLabelInformation");
            prefs.SectionSetVersion = 9;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 10)
        {
            // Add the sections each profile now enables by default so existing
            // users don't lose a section silently, then bump the version so this
            // runs exactly once.
            switch (profile.LegacyProfile)
            {
                // Profiles without a case here, including a null LegacyProfile, gain nothing at
                // this step but still move to version 10.
                case UserProfile.Museum:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "AcquisitionDetails", "Preparation", "MatrixSupport"
                    });
                    break;

                case UserProfile.Research:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "StratigraphicColumn", "Preparation", "MatrixSupport"
                    });
                    break;

                case UserProfile.FieldCollector:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "ScientificClassification", "StratigraphicColumn"
                    });
                    break;

                case UserProfile.PrepConservationSpecialist:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "SpecimenStructure", "PhysicalDescription"
                    });
                    break;

                case UserProfile.InsuranceAssetInventory:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "CollectionLocation", "ConservationState", "ConditionMonitoring"
                    });
                    break;

                case UserProfile.ExhibitionCurator:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "CollectionLocation", "ConservationState",
                        "ConditionMonitoring", "HandlingAndTransport"
                    });
                    break;

                case UserProfile.Paleoartist:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "ScientificClassification", "PhysicalDescription",
                        "ArticleOrBookReferences", "WebsiteOrLocaldocReferences"
                    });
                    break;

                case UserProfile.BulkDigitization:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "ImageSelection", "VerbatimOriginalLabelInformation"
                    });
                    break;

                case UserProfile.TradeSwapMeet:
                    prefs.EnabledSectionKeys.Add("AcquisitionDetails");
                    break;

                case UserProfile.TaxonomyEnthusiast:
                    prefs.EnabledSectionKeys.UnionWith(new[]
                    {
                        "PhysicalDescription", "GeologicalAge", "SecondaryFossils"
                    });
                    break;

                case UserProfile.Seller:
                    prefs.EnabledSectionKeys.Add("CatalogueMetadata");
                    break;

                case UserProfile.Geologist:
                    prefs.EnabledSectionKeys.Add("StratigraphicColumn");
                    break;

                case UserProfile.Administrator:
                    prefs.EnabledSectionKeys.Add("StratigraphicColumn");
                    break;
            }
            prefs.SectionSetVersion = 10;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 11)
        {
            // Add the work items step for profiles that track work across specimens.
            if (profile.LegacyProfile is UserProfile.Museum or UserProfile.Research
                or UserProfile.PrepConservationSpecialist
                or UserProfile.Administrator or UserProfile.MuseumRegistrarCollectionsManager)
            {
                prefs.EnabledSectionKeys.Add("WorkItems");
            }
            prefs.SectionSetVersion = 11;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        if (prefs.SectionSetVersion < 12)
        {
            // Every profile gets the specimen QR mobile access step.
            prefs.EnabledSectionKeys.Add("SpecimenQrMobileAccess");
            prefs.SectionSetVersion = 12;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        // This compares against the constant, so raising the constant for a new step would let
        // this block claim the new version too, unless its bound is first fixed at 13.
        if (prefs.SectionSetVersion < CurrentSectionSetVersion)
        {
            // Add the collection location step for the two default profiles
            // (Core Specimen Metadata / Beginner), then bump the version so
            // the migration runs exactly once per user.
            if (profile.LegacyProfile is UserProfile.Basic or UserProfile.Beginner)
            {
                prefs.EnabledSectionKeys.Add("CollectionLocation");
            }
            prefs.SectionSetVersion = CurrentSectionSetVersion;
            try { Save(prefs, path); } catch { /* best-effort persist; falls back next run */ }
        }

        return prefs;
    }
}

/*
 * Builds the fixed set of built-in profile definitions once, from an ordered list of UserProfile
 * values. Each profile gets a builtin: id, a display name, a description and its enabled section
 * keys from SectionCatalog. Lookups by enum value, id or name return copies, so callers can change
 * them without touching the catalog's own instances. The BuiltIns list, by contrast, exposes those
 * shared instances directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteMex.UI
{
    /// <summary>
    /// Canonical built-in profiles.
    /// </summary>
    public static class ProfileCatalog
    {
        /// <summary>
        /// Sets the order of BuiltIns. It must stay declared above _builtIns, because static fields
        /// initialize in textual order and _builtIns reads this array.
        /// </summary>
        private static readonly UserProfile[] BuiltInOrder = new[]
        {
            UserProfile.Beginner,
            UserProfile.SeriousCollector,
            UserProfile.RockMineralCollector,
            UserProfile.Museum,
            UserProfile.MuseumRegistrarCollectionsManager,
            UserProfile.Research,
            UserProfile.Seller,
            UserProfile.Educator,
            UserProfile.FieldCollector,
            UserProfile.PrepConservationSpecialist,
            UserProfile.InsuranceAssetInventory,
            UserProfile.ExhibitionCurator,
            UserProfile.K12Teacher,
            UserProfile.CitizenScienceContributor,
            UserProfile.Paleoartist,
            UserProfile.BulkDigitization,
            UserProfile.TradeSwapMeet,
            UserProfile.TaxonomyEnthusiast,
            UserProfile.Geologist,
            UserProfile.Administrator
        };

        /// <summary>
        /// Built once when the class initializes. A profile left out of BuiltInOrder gets no entry
        /// here, even if CreateBuiltIn has a name for it.
        /// </summary>
        private static readonly IReadOnlyList<ProfileDefinition> _builtIns = BuiltInOrder
            .Select(CreateBuiltIn)
            .ToList()
            .AsReadOnly();

        /// <summary>
        /// Returns the shared instances rather than copies, and ProfileDefinition's properties are
        /// settable. A change made through this list therefore also appears in every later copy
        /// from GetBuiltIn or FindBuiltIn.
        /// </summary>
        public static IReadOnlyList<ProfileDefinition> BuiltIns => _builtIns;

        /// <summary>
        /// The enum name is lowercased, so UserProfile.K12Teacher gives "builtin:k12teacher".
        /// </summary>
        public static string GetBuiltInId(UserProfile profile) => "builtin:" + profile.ToString().ToLowerInvariant();

        /// <summary>
        /// First throws InvalidOperationException for a profile not in BuiltInOrder. The result is
        /// a clone with its own section set.
        /// </summary>
        public static ProfileDefinition GetBuiltIn(UserProfile profile)
            => _builtIns.First(p => p.LegacyProfile == profile).Clone();

        /// <summary>
        /// Matches the id, the display name or the enum name, each ignoring case. So "research",
        /// "Paleontologist / Researcher" and "builtin:research" all find the same profile. Blank
        /// input or no match returns null.
        /// </summary>
        public static ProfileDefinition? FindBuiltIn(string? idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return null;
            return _builtIns.FirstOrDefault(p =>
                    string.Equals(p.Id, idOrName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name, idOrName, StringComparison.OrdinalIgnoreCase)
                    || (p.LegacyProfile?.ToString().Equals(idOrName, StringComparison.OrdinalIgnoreCase) ?? false))
                ?.Clone();
        }

        private static ProfileDefinition CreateBuiltIn(UserProfile profile)
        {
            // Any UserProfile value without an arm here falls back to its enum name and a generic
            // description.
            var (name, description) = profile switch
            {
                UserProfile.Beginner => ("Beginner", "A simple starting point with the essential fields needed to document a fossil collection."),
                UserProfile.SeriousCollector => ("Serious Collector", "Designed for individual collectors who manage personal fossil collections with detailed data capture."),
                UserProfile.RockMineralCollector => ("Rock & Mineral Collector", "A focused workspace for cataloguing minerals and rocks with locality, geology, georeferencing, storage location, acquisition, value, and references without a fossil-heavy layout."),
                UserProfile.Museum => ("Museum", "Optimized for museum collections, including accessioning, provenance, conservation, preparation, and exhibition tracking."),
                UserProfile.MuseumRegistrarCollectionsManager => ("Museum Registrar / Collections Manager", "An Institutional-oriented workspace for accessioning, original labels, storage locations, condition, handling, type status, and the physical relationships between collection objects."),
                UserProfile.Research => ("Paleontologist / Researcher", "A research-focused workspace for detailed taxonomy, stratigraphy, taphonomy, morphology, preparation, and scientific references."),
                UserProfile.Seller => ("Seller", "Focused on commercial collections and sales, with fields for pricing, inventory, and customer documentation."),
                UserProfile.Educator => ("Educator", "Simplified workflow for educational use, emphasizing learning outcomes, labels, and classroom activities."),
                UserProfile.FieldCollector => ("Field Collector", "Streamlined for fieldwork with essential locality, GPS, stratigraphic, lithologic, and visit data."),
                UserProfile.PrepConservationSpecialist => ("Preparation & Conservation Specialist", "Supports preparation and conservation work with specimen structure, physical description, treatment, condition, handling, and storage tracking."),
                UserProfile.InsuranceAssetInventory => ("Insurance & Asset Inventory", "Designed for insurance and asset inventory with valuation, acquisition, catalogue, storage location, conservation state, and condition tracking."),
                UserProfile.ExhibitionCurator => ("Exhibition Curator", "Built for exhibition planning with display interpretation, scientific value, labels, storage location, condition monitoring, and handling information."),
                UserProfile.K12Teacher => ("K–12 Teacher", "Classroom-ready profile with age-appropriate fields for student engagement and activities."),
                UserProfile.CitizenScienceContributor => ("Citizen Science Contributor", "Supports reliable community observations with locality, identification, references, and shareable records."),
                UserProfile.Paleoartist => ("Paleoartist", "Emphasizes morphology, geological context, reconstruction references, drawings, and paleoecology."),
                UserProfile.BulkDigitization => ("Bulk Digitization", "A compact profile for fast digitization of existing collections, including images, catalogue identity, location, classification, and original-label transcription."),
                UserProfile.TradeSwapMeet => ("Trade & Swap Meet", "Supports exchange events with identity, provenance, condition, value, and compact labelling information."),
                UserProfile.TaxonomyEnthusiast => ("Taxonomy Enthusiast", "Places classification and identification at the center while keeping morphology, geological age, associated fossils, catalogue data, and references close at hand."),
                UserProfile.Geologist => ("Geologist", "For geologists documenting locality, coordinates, geological age, stratigraphy, lithology, matrix, mapping, field observations, and references."),
                UserProfile.Administrator => ("Administrator", "A selectable complete-access profile that displays every CalteMex section for administration, configuration, review, and collection maintenance."),
                _ => (profile.ToString(), "CalteMex working profile.")
            };

            // Every built-in is marked IsBuiltIn and keeps its enum value in LegacyProfile, which
            // GetBuiltIn and FindBuiltIn search by.
            return new ProfileDefinition
            {
                Id = GetBuiltInId(profile),
                Name = name,
                Description = description,
                IsBuiltIn = true,
                LegacyProfile = profile,
                EnabledSectionKeys = SectionCatalog.DefaultSetOrBeginner(profile)
            };
        }
    }
}

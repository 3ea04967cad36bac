/*
 * Builds the catalog of pick lists shown by the data quality forms. It holds a fixed set of keyed
 * lists, one multi-column MatrixSupport list, and Country, ProvinceState, Region and Locality
 * lists that are extended with values from optional site locations. CreateSiteDropdownCatalog is
 * the only public method. It fills a fresh SiteDropdownCatalogRoot through AddSimpleDropdown and
 * AddComplexDropdown, each of which stores a DropdownDefinition under its key and replaces any
 * earlier entry. It then merges site locations through AddSiteLocations and AddSimpleValue, which
 * append to existing lists instead of replacing them. Labels are trimmed and compared
 * case-insensitively, so repeated entries collapse into one.
 */
using CalteMex.Collections.Setup;
using CalteMex.UI.Dropdowns;

namespace DataQualityForms;

// The global DropdownDefinition and DropdownItem (WinFormsMdiPrototype.cs) would otherwise win over
// the imported ones.
using DropdownDefinition = CalteMex.UI.Dropdowns.DropdownDefinition;
using DropdownItem = CalteMex.UI.Dropdowns.DropdownItem;

/// <summary>
/// Stateless builder: every call creates and returns its own catalog, so callers never share
/// dropdown lists between calls.
/// </summary>
internal static class SiteDropdownCatalogBuilder
{
    /// <summary>
    /// Builds the whole catalog in one pass. When siteLocations is null, the location lists hold
    /// only their built-in values.
    /// </summary>
    public static SiteDropdownCatalogRoot CreateSiteDropdownCatalog(IEnumerable<SiteLocationSetup>? siteLocations = null)
    {
        // Each key below is written with the dictionary indexer, so calling AddSimpleDropdown
        // twice with the same key would keep only the second list.
        SiteDropdownCatalogRoot root = new();

        AddSimpleDropdown(root, "Collector", "Self / collection owner", "Field collector", "Institution staff", "Research team member", "Student", "Volunteer", "Donor", "Dealer / supplier", "Unknown / not recorded");
        AddSimpleDropdown(root, "PreparationBy", "Self / collector", "Preparation specialist", "Museum / institution staff", "Professional preparator", "Conservator", "Student / volunteer", "External laboratory", "Unknown / not recorded");
        AddSimpleDropdown(root, "PreparatorName", "Self / collector", "Collection staff", "Museum preparator", "External preparator", "Conservator", "Student / volunteer", "Unknown / not recorded");
        AddSimpleDropdown(root, "Qualification", "Self-taught / amateur", "Experienced amateur", "Student", "Field technician", "Preparation technician", "Professional preparator", "Conservator", "Paleontologist", "Museum / institutional staff", "Unknown / not recorded");
        AddSimpleDropdown(root, "PreparationMethod", "No preparation required", "Dry cleaning / brushing", "Mechanical — hand tools", "Mechanical — pin / needle", "Mechanical — air scribe", "Mechanical — rotary tool", "Micro-abrasive / air abrasive", "Chemical / acid preparation", "Ultrasonic cleaning", "Wet screening / washing", "Matrix removal under microscope", "Consolidation", "Stabilization", "Adhesive repair / reassembly", "Molding / casting", "Thin section / polished section", "Other / specialized method", "Unknown / not recorded");
        AddSimpleDropdown(root, "CatalogBy", "Self / collection owner", "Collection manager / curator", "Museum / institution staff", "Researcher", "Student", "Volunteer / assistant", "Unknown / not recorded");
        AddSimpleDropdown(root, "LegalStatus", "Private land — permission obtained", "Private land — permission unknown", "Public land — collecting allowed", "Public land — restrictions apply", "Protected area — permit required", "Quarry / industrial site — authorization required", "Roadcut / right-of-way — restrictions apply", "River / shoreline — local rules apply", "Imported specimen — documentation required", "Donated / gifted — ownership documented", "Purchased — proof of purchase available", "Legacy specimen — legal status inherited / documented", "Status unknown / not recorded");
        AddSimpleDropdown(root, "AcquisitionMethod", "Collected — in situ", "Collected — surface find / float", "Collected — talus / scree", "Collected — river / creek bed", "Collected — shoreline / beach", "Collected — field / agricultural land", "Collected — quarry", "Collected — roadcut", "Collected — excavation / trench", "Collected — construction / rescue", "Collected — drill core / borehole", "Gifted / donated", "Exchange / trade", "Inherited", "Purchased — dealer", "Purchased — auction / private sale", "Institutional transfer", "Legacy collection / source unknown", "Other", "Unknown / not recorded");
        AddSimpleDropdown(root, "EstimatedBy", "Self estimate", "Collection manager / curator", "Dealer / commercial specialist", "Professional appraiser", "Museum / institution", "Auction / comparable sales", "Published reference / catalogue", "Donor / previous owner", "Unknown / not recorded");
        AddSimpleDropdown(root, "EstimationType", "Not estimated", "Purchase price", "Replacement value", "Insurance value", "Market / comparable value", "Donation value", "Collection management estimate", "Appraised value", "Other");
        AddSimpleDropdown(root, "Currency", "CAD — Canadian dollar", "USD — US dollar", "EUR — Euro", "GBP — Pound sterling", "AUD — Australian dollar", "NZD — New Zealand dollar", "CHF — Swiss franc", "JPY — Japanese yen", "CNY — Chinese yuan", "Other / not recorded");

        // The country list comes from the runtime's culture data rather than a literal list, so
        // its exact contents and sort order depend on the machine and the current culture.
        AddSimpleDropdown(root, "Country", BuildWorldCountryNames());
        // These three lists start with only the placeholder entry; AddSiteLocations later appends
        // the real province, region and locality names.
        AddSimpleDropdown(root, "ProvinceState", "Unknown / not recorded");
        AddSimpleDropdown(root, "Region", "Unknown / not recorded");
        AddSimpleDropdown(root, "Locality", "Unknown / not recorded");

        AddSimpleDropdown(root, "SiteType",
            "Natural outcrop",
            "Roadcut",
            "Quarry",
            "Mine",
            "River / stream bank",
            "River / stream bed",
            "Shoreline / beach",
            "Cliff / bluff",
            "Field / agricultural land",
            "Construction / excavation",
            "Cave / karst",
            "Drill core / borehole",
            "Spoil pile / tailings",
            "Glacial erratic / transported block",
            "Legacy / historical locality",
            "Unknown / other");

        AddSimpleDropdown(root, "TaphonomyEvaluator", "Self / collector", "Paleontologist", "Museum / institution staff", "Researcher", "Student", "Specialist consultant", "Unknown / not recorded");
        AddSimpleDropdown(root, "TaphonomyTransportOrigin", "Autochthonous / in life position", "Parautochthonous / little transport", "Allochthonous / transported", "Reworked from older deposit", "Mixed / uncertain origin", "Unknown / not assessed");
        AddSimpleDropdown(root, "TaphonomyOccurrencePosition", "In situ within bed", "Bedding-plane surface", "Float / loose specimen", "Talus / scree", "Lag / concentration", "Shell bed / bioclastic concentration", "Concretion / nodule", "Burrow / trace-fossil horizon", "Unknown / not recorded");
        AddSimpleDropdown(root, "Articulation", "Fully articulated", "Mostly articulated", "Associated but disarticulated", "Disarticulated", "Isolated element", "Not applicable", "Unknown / not assessed");
        AddSimpleDropdown(root, "Fragmentation", "Complete / nearly complete", "Minor fragmentation", "Moderate fragmentation", "Strong fragmentation", "Fragment only", "Unknown / not assessed");
        AddSimpleDropdown(root, "Abrasion", "None visible", "Slight", "Moderate", "Strong", "Extreme / rounded", "Unknown / not assessed");
        AddSimpleDropdown(root, "Compression", "None visible", "Slight", "Moderate", "Strong", "Completely flattened", "Unknown / not assessed");
        AddSimpleDropdown(root, "PreferentialOrientation", "Random / none", "Weak orientation", "Moderate orientation", "Strong orientation", "Current-aligned / directional", "Unknown / not assessed");
        AddSimpleDropdown(root, "Preservation3D", "Full three-dimensional preservation", "Partial three-dimensional preservation", "High relief", "Low relief", "Internal mold", "External mold", "Natural cast", "Concretionary preservation", "Not applicable", "Unknown / not assessed");
        AddSimpleDropdown(root, "Preservation2D", "Compression", "Impression", "Carbonaceous film", "Flattened mineralized fossil", "Surface trace / imprint", "Part and counterpart", "Not applicable", "Unknown / not assessed");
        AddSimpleDropdown(root, "Alteration", "None obvious", "Weathering", "Recrystallization", "Mineral replacement", "Dissolution", "Oxidation / iron staining", "Pyritization", "Silicification", "Calcitization", "Phosphatization", "Dolomitization", "Compaction / deformation", "Biogenic / root damage", "Multiple alterations", "Unknown / not assessed");
        AddSimpleDropdown(root, "FossilAssemblage", "Single specimen / isolated fossil", "Monospecific assemblage", "Low-diversity assemblage", "Moderate-diversity assemblage", "High-diversity assemblage", "Mixed bioclast assemblage", "Shell bed / coquina", "Reef / bioherm assemblage", "Trace-fossil dominated", "Plant-dominated assemblage", "Vertebrate-dominated assemblage", "Unknown / not assessed");
        AddSimpleDropdown(root, "FossilDensity", "None visible", "Rare", "Sparse", "Common", "Abundant", "Very abundant / packed", "Unknown / not assessed");
        AddSimpleDropdown(root, "SpeciesComposition", "Single taxon", "Few taxa", "Mixed assemblage", "One dominant taxon", "Highly diverse assemblage", "Indeterminate", "Unknown / not assessed");

        AddSimpleDropdown(root, "PlateSurface", "Fresh bedding plane", "Weathered bedding plane", "Fresh fracture", "Weathered fracture", "Smooth", "Irregular", "Cut / sawn", "Polished", "Consolidated / coated", "Unknown / not recorded");
        AddSimpleDropdown(root, "Relief", "Flush / flat", "Low relief", "Moderate relief", "High relief", "Recessed / impression", "Mixed relief", "Unknown / not assessed");
        AddSimpleDropdown(root, "Ornamentation", "Smooth / none", "Ribs / costae", "Striae", "Growth lines", "Reticulate", "Tubercles / nodes", "Spines", "Pits / pores", "Mixed / complex", "Unknown / not assessed");

        AddSimpleDropdown(root, "RockType", "Limestone", "Dolostone", "Shale / mudstone", "Siltstone", "Sandstone", "Conglomerate / breccia", "Marl", "Claystone", "Chert / flint", "Phosphorite", "Ironstone", "Coal / carbonaceous rock", "Tuff / volcaniclastic rock", "Evaporite", "Metamorphic rock", "Unconsolidated sediment", "Other", "Unknown / not recorded");
        AddSimpleDropdown(root, "MatrixColor", "White", "Light gray", "Gray", "Dark gray", "Black", "Buff / tan", "Brown", "Reddish brown", "Red", "Orange", "Yellow", "Green", "Blue-gray", "Pink", "Purple", "Mottled / multicolored", "Unknown / not recorded");
        AddSimpleDropdown(root, "MatrixShape", "Slab / plate", "Block", "Nodule / concretion", "Cobble / pebble", "Core / cylinder", "Loose sediment", "Fragment", "Irregular matrix", "Thin section / polished section", "No matrix", "Other");
        AddSimpleDropdown(root, "MatrixUnitOfMeasure", "mm", "cm", "m", "in");
        AddSimpleDropdown(root, "WeightUnit", "g", "kg", "oz", "lb");
        // This is the only complex dropdown: each row is a set of named fields matching the four
        // columns instead of a single label. Several rows share the same Type and differ only in
        // lithology.
        AddComplexDropdown(root, "MatrixSupport",
            columns: ["Type", "OriginalLithology", "Storage", "Comment"],
            CreateRow("Type", "No matrix / isolated fossil", "OriginalLithology", "", "Storage", "Padded tray or box", "Comment", "Support the fossil directly; avoid pressure points."),
            CreateRow("Type", "Slab / plate", "OriginalLithology", "Limestone / dolostone", "Storage", "Horizontal padded tray", "Comment", "Support the full slab area and protect thin edges."),
            CreateRow("Type", "Slab / plate", "OriginalLithology", "Shale / mudstone", "Storage", "Rigid backing in horizontal tray", "Comment", "Minimize flexing, vibration and delamination."),
            CreateRow("Type", "Block", "OriginalLithology", "Sedimentary rock", "Storage", "Foam-lined box", "Comment", "Store in a stable orientation with no point loading."),
            CreateRow("Type", "Nodule / concretion", "OriginalLithology", "Mixed / unknown", "Storage", "Padded box or compartment", "Comment", "Prevent rolling and contact with adjacent specimens."),
            CreateRow("Type", "Part and counterpart", "OriginalLithology", "Fine-grained sedimentary rock", "Storage", "Separate padded compartments", "Comment", "Keep both halves associated and protect matching surfaces."),
            CreateRow("Type", "Fragile matrix", "OriginalLithology", "Shale / friable sediment", "Storage", "Rigid archival cradle", "Comment", "Limit handling; consider conservation assessment."));

        AddSimpleDropdown(root, "ObservedLithologyCertainty", "Certain", "High confidence", "Moderate confidence", "Low confidence", "Tentative", "Unknown / not assessed");
        AddSimpleDropdown(root, "StratigraphicAgeCertainty", "Certain", "High confidence", "Moderate confidence", "Low confidence", "Tentative", "Conflicting evidence", "Unknown / not assessed");
        AddSimpleDropdown(root, "DepositionalEnvironment", "Marine — offshore / shelf", "Marine — shallow subtidal", "Marine — reef / carbonate platform", "Marine — deep water / basin", "Marine — tidal / intertidal", "Coastal / marginal marine", "Deltaic", "Estuarine / lagoonal", "Fluvial / river", "Lacustrine / lake", "Wetland / swamp", "Aeolian / dune", "Alluvial fan", "Glacial / periglacial", "Terrestrial soil / paleosol", "Cave / karst", "Mixed / uncertain", "Unknown / not assessed");

        AddSimpleDropdown(root, "FragilityLevel", "Very low — robust", "Low", "Moderate", "High", "Very high — extremely fragile");
        AddSimpleDropdown(root, "HandlingInstructionsForTransport", "Standard careful handling", "Support from below", "Two-hand handling required", "Move on tray only", "Keep horizontal", "Keep fixed orientation", "Avoid vibration / shock", "Avoid moisture", "Avoid temperature fluctuation", "Minimal handling — fragile", "Do not handle without conservator / curator", "Custom instructions required");
        AddSimpleDropdown(root, "ConservationGeneralState", "Excellent", "Good", "Fair", "Poor", "Critical / immediate attention", "Unknown / not assessed");
        AddSimpleDropdown(root, "ConservationIntegrity", "Complete / intact", "Minor loss", "Partial", "Fragmentary", "Reconstructed / repaired", "Multiple associated pieces", "Unknown / not assessed");
        AddSimpleDropdown(root, "ConservationAlterations", "None visible", "Cracks / fractures", "Flaking / delamination", "Powdering / friable surface", "Matrix shedding", "Staining / discoloration", "Salt efflorescence", "Pyrite oxidation / decay", "Adhesive failure", "Corrosion / oxidation", "Biological growth", "Previous restoration / coating", "Multiple alterations", "Unknown / not assessed");
        AddSimpleDropdown(root, "ConservationStability", "Stable", "Conditionally stable", "Unstable", "Actively deteriorating", "Requires monitoring", "Unknown / not assessed");
        AddSimpleDropdown(root, "ScientificReadability", "Excellent — diagnostic features clear", "Good", "Fair", "Poor", "Obscured / inaccessible", "Not assessable");
        AddSimpleDropdown(root, "ConditionTrend", "Stable / no change", "Improving after treatment", "Slow deterioration", "Active deterioration", "New damage observed", "Unknown / insufficient observations");
        // One array feeds both risk-factor lists. Each AddSimpleDropdown call builds its own
        // DropdownItem objects, so editing one list's items does not change the other.
        var riskValues = new[] { "Handling / dropping", "Impact / vibration", "Abrasion / rubbing", "Matrix shedding / delamination", "High humidity / water", "Low humidity / desiccation", "Temperature fluctuation", "Excessive light / UV", "Pyrite oxidation", "Salt crystallization", "Pests / biological growth", "Adhesive / repair failure", "Inadequate support / storage", "Theft / loss / misplacement", "Other", "None identified / not assessed" };
        AddSimpleDropdown(root, "RiskFactor1", riskValues);
        AddSimpleDropdown(root, "RiskFactor2", riskValues);
        AddSimpleDropdown(root, "RecommendedStorage", "Archival tray", "Padded archival box", "Rigid foam cradle", "Specimen drawer", "Cabinet shelf", "Horizontal support", "Vertical support with restraint", "Climate-controlled cabinet", "Sealed / desiccated enclosure", "Oversize pallet / shelving", "Custom mount / support");
        AddSimpleDropdown(root, "RecommendedTemperature", "Stable room temperature (about 18–22 °C)", "Cool stable storage (about 15–18 °C)", "Avoid heat / direct sunlight", "Minimize temperature fluctuation", "Special controlled temperature required", "No special requirement / not assessed");
        AddSimpleDropdown(root, "RecommendedHumidity", "General museum range (about 40–60% RH)", "Moderately dry (about 35–50% RH)", "Dry storage (below about 40% RH)", "Avoid high humidity", "Sealed / desiccated microclimate", "Special controlled humidity required", "No special requirement / not assessed");
        AddSimpleDropdown(root, "RecommendedManipulation", "Clean dry hands as appropriate", "Gloves as appropriate", "Two-hand support", "Support the matrix, not the fossil", "Move on tray / cradle only", "Minimal handling", "No public handling", "Curator / conservator supervision", "Custom handling procedure required");
        AddSimpleDropdown(root, "ScientificValueRarityLocality", "Common at locality", "Uncommon at locality", "Rare at locality", "Very rare at locality", "Unique / only known example at locality", "Locality significance unknown / not assessed");
        AddSimpleDropdown(root, "ScientificValueCompletenessPreservation", "Poor", "Fair", "Good", "Very good", "Exceptional", "Not assessed");
        AddSimpleDropdown(root, "ScientificValueNewSpecies", "No indication of new taxon", "Possible new taxon — review required", "Probable new taxon — specialist review required", "Confirmed new taxon", "Type / figured material", "Not assessed");
        AddSimpleDropdown(root, "MuseumExhibitProvenance", "Exceptional documentation", "Well documented", "Partially documented", "Minimal documentation", "Unknown provenance");
        AddSimpleDropdown(root, "MuseumExhibitAestheticAppealDisplay", "Exceptional / centerpiece quality", "High display value", "Moderate display value", "Low display value", "Primarily research / teaching value", "Not assessed");
        AddSimpleDropdown(root, "MuseumExhibitSystematicCollections", "High systematic / reference importance", "Representative reference specimen", "Comparative collection value", "Teaching / outreach value", "Limited systematic value", "Not assessed");

        // Must run after all AddSimpleDropdown calls. Those calls replace whole entries, so
        // running this step first would wipe out the location values it merges in.
        AddSiteLocations(root, siteLocations);

        return root;
    }

    /// <summary>
    /// Returns one English region name per distinct region found among the specific cultures, plus
    /// the placeholder entry, as an alphabetically sorted set.
    /// </summary>
    private static IEnumerable<string> BuildWorldCountryNames()
    {
        // The case-insensitive comparer both sorts the names and drops duplicates. Many cultures
        // map to the same region (for example English and French cultures of one country both give
        // that country's name), so each name is kept once. The placeholder is sorted in with the
        // country names, not pinned to the top.
        SortedSet<string> names = new(StringComparer.CurrentCultureIgnoreCase)
        {
            "Unknown / not recorded"
        };

        // Only specific cultures are used because neutral cultures carry no region.
        foreach (System.Globalization.CultureInfo culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
        {
            // The RegionInfo constructor can throw for culture names it cannot map to a region.
            // The empty catch skips such cultures so one bad entry cannot abort the whole list.
            try
            {
                string? name = new System.Globalization.RegionInfo(culture.Name).EnglishName?.Trim();
                // Names that are blank after trimming are skipped so no empty item reaches the
                // dropdown.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }
            catch
            {
            }
        }

        // The sorted order is kept by the later AddSimpleDropdown call, so the Country list opens
        // in alphabetical order before any site values are appended.
        return names;
    }

    /// <summary>
    /// Adds each site location's four address parts to the matching lists. A value is added only
    /// when it is not already present, so the same country in many locations yields one entry.
    /// </summary>
    private static void AddSiteLocations(
        SiteDropdownCatalogRoot root,
        IEnumerable<SiteLocationSetup>? siteLocations)
    {
        // A null collection means no site data; the built-in lists stay as they are.
        if (siteLocations == null)
        {
            return;
        }

        foreach (SiteLocationSetup location in siteLocations)
        {
            // Null entries in the sequence are skipped rather than causing a
            // NullReferenceException on the property reads below.
            if (location == null)
            {
                continue;
            }

            // Each part is handled on its own: a location with a blank Region still contributes
            // its Country, ProvinceState and Locality.
            AddSimpleValue(root, "Country", location.Country);
            AddSimpleValue(root, "ProvinceState", location.ProvinceState);
            AddSimpleValue(root, "Region", location.Region);
            AddSimpleValue(root, "Locality", location.Locality);
        }
    }

    /// <summary>
    /// Appends one trimmed label to a simple list unless a matching label is already there.
    /// Example: with Canada in Country, " canada " trims to "canada", matches Canada under the
    /// case-insensitive test, and is not added. New values go to the end of the list, after the
    /// sorted built-in entries, in the order the locations were given.
    /// </summary>
    private static void AddSimpleValue(
        SiteDropdownCatalogRoot root,
        string key,
        string value)
    {
        // The null-conditional guards against null even though the parameter is declared
        // non-nullable. Null and whitespace-only input both end up empty here and are ignored.
        string normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // If the key is missing, or its list is complex and so has no single Label column, a new
        // simple list holding only this value replaces it.
        if (!root.Dropdowns.TryGetValue(key, out DropdownDefinition? existing) ||
            existing.Mode != DropdownMode.Simple)
        {
            AddSimpleDropdown(root, key, normalized);
            return;
        }

        // The comparison trims the stored labels as well, so an item saved with stray spaces still
        // counts as a match.
        bool exists = existing.Items.Any(item =>
            string.Equals(item.Label?.Trim(), normalized, StringComparison.CurrentCultureIgnoreCase));

        if (!exists)
        {
            // Only Label is set, matching the single Label column that simple lists declare.
            existing.Items.Add(new DropdownItem
            {
                Label = normalized
            });
        }
    }

    /// <summary>
    /// Params overload so that call sites can list labels inline; it forwards to the IEnumerable
    /// overload, where the cleanup happens.
    /// </summary>
    private static void AddSimpleDropdown(
        SiteDropdownCatalogRoot root,
        string key,
        params string[] values)
    {
        AddSimpleDropdown(root, key, values.AsEnumerable());
    }

    /// <summary>
    /// Builds a simple, single-column list from raw labels and stores it under key, replacing any
    /// previous definition for that key.
    /// </summary>
    private static void AddSimpleDropdown(
        SiteDropdownCatalogRoot root,
        string key,
        IEnumerable<string> values)
    {
        // Blank strings are dropped, the rest are trimmed, and then duplicates are removed
        // case-insensitively. So "Other" and " other " would end up as a single item.
        List<DropdownItem> items = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Select(value => new DropdownItem { Label = value })
            .ToList();

        // Columns is always just Label here. AddSimpleValue relies on Mode being Simple to know it
        // may append plain labelled items.
        root.Dropdowns[key] = new DropdownDefinition
        {
            Mode = DropdownMode.Simple,
            Columns = new List<string> { "Label" },
            Items = items
        };
    }

    /// <summary>
    /// Builds a multi-column list. Columns are cleaned and deduplicated, but rows are not checked
    /// against them, so a row may lack a column or carry an extra field.
    /// </summary>
    private static void AddComplexDropdown(
        SiteDropdownCatalogRoot root,
        string key,
        IEnumerable<string> columns,
        params Dictionary<string, string>[] items)
    {
        // Column names are deduplicated ordinally and case-insensitively, so Type and type
        // collapse to whichever came first.
        List<string> normalizedColumns = columns
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each row dictionary is copied into a new dictionary with a case-insensitive comparer, so
        // field lookups by column name ignore case whatever comparer the caller used.
        root.Dropdowns[key] = new DropdownDefinition
        {
            Mode = DropdownMode.Complex,
            Columns = normalizedColumns,
            Items = items.Select(item => new DropdownItem
            {
                Fields = new Dictionary<string, string>(item, StringComparer.OrdinalIgnoreCase)
            }).ToList()
        };
    }

    /// <summary>
    /// Turns alternating name, value arguments into a row. Example: ("Type", "Block", "Storage",
    /// "Box") gives Type=Block and Storage=Box.
    /// </summary>
    private static Dictionary<string, string> CreateRow(params string[] nameValuePairs)
    {
        // The case-insensitive comparer means a repeated name, even in different case, overwrites
        // the earlier value: ("Type", "A", "type", "B") keeps the key Type with value B.
        Dictionary<string, string> item = new(StringComparer.OrdinalIgnoreCase);

        // The i + 1 bound stops before a trailing name that has no value, so an odd-length
        // argument list silently drops its last element instead of indexing past the end.
        for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
        {
            item[nameValuePairs[i]] = nameValuePairs[i + 1];
        }

        return item;
    }
}

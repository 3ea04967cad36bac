/*
 * Supplies the fixed pick-lists and per-type form layouts used to describe the parts of a
 * specimen. A caller resolves a component type with GetDefinition, which trims it and looks it up
 * ignoring case. It returns a shared stored layout, the Component layout for blank input, or a
 * freshly built catch-all layout for unknown text. GetDetails then narrows the detail list for
 * bone-like types by skeletal region, InferElementCategory maps an element name back to a broad
 * category, and ContainsValue checks an entered value against any list. All data lives in static
 * read-only fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteMex.SpecimenStructures;

public static class SpecimenStructureVocabulary
{
    /// <summary>
    /// Describes which fields a form shows for one component type, with the labels and choices for
    /// each. Properties are init-only, so they cannot be reassigned after creation, but the arrays
    /// they hold are ordinary arrays, and some definitions share the same instances. Each Show flag
    /// defaults to false and each list to empty, so a definition displays only what its initializer
    /// turns on.
    /// </summary>
    public sealed class TypeDefinition
    {
        public string Type { get; init; } = "Other";
        public string CategoryLabel { get; init; } = "Category";
        public string[] Categories { get; init; } = Array.Empty<string>();
        public bool ShowCategory { get; init; }
        public string DetailLabel { get; init; } = "Detail";
        public string[] Details { get; init; } = Array.Empty<string>();
        public bool ShowDetail { get; init; }
        public string SideLabel { get; init; } = "Side";
        public string[] SideValues { get; init; } = Array.Empty<string>();
        public bool ShowSide { get; init; }
        public string PositionLabel { get; init; } = "Position / no.";
        public string PositionPlaceholder { get; init; } = string.Empty;
        public bool ShowPosition { get; init; }
        public string[] Relationships { get; init; } = Array.Empty<string>();
        /// <summary>
        /// In every stored entry and in the catch-all layout, this default appears in that
        /// definition's own Relationships list.
        /// </summary>
        public string DefaultRelationship { get; init; } = "Component of";
    }

    /// <summary>
    /// The sixteen type names offered for a component. Each one has a matching key in Definitions,
    /// so choosing any of them yields a stored layout rather than the catch-all one built in
    /// GetDefinition.
    /// </summary>
    public static readonly string[] ComponentTypes =
    {
        "Component", "Main specimen / assemblage", "Partial skeleton", "Bone", "Skeletal element",
        "Tooth", "Shell", "Valve", "Slab", "Counterpart", "Fragment", "Block", "Cast",
        "Mold", "Associated fossil", "Other"
    };
    /// <summary>
    /// Broad categories used by the catch-all layout. Every non-empty value InferElementCategory
    /// returns is one of these entries.
    /// </summary>
    public static readonly string[] ElementCategories =
    {
        "Skull", "Axial skeleton", "Pectoral girdle", "Forelimb", "Pelvic girdle", "Hindlimb",
        "Dentition", "Dermal element", "Shell / exoskeleton", "Other"
    };
    /// <summary>
    /// Shared detail list for Bone, Skeletal element and unknown types. GetDetails also falls back
    /// to it for the two bone types when the region has no entry in BoneDetailsByCategory.
    /// </summary>
    public static readonly string[] AnatomicalElements =
    {
        "Skull", "Mandible", "Maxilla", "Tooth", "Vertebra", "Cervical vertebra", "Dorsal vertebra",
        "Caudal vertebra", "Rib", "Scapula", "Coracoid", "Humerus", "Radius", "Ulna", "Carpal",
        "Metacarpal", "Phalanx", "Pelvis", "Ilium", "Ischium", "Pubis", "Femur", "Tibia", "Fibula",
        "Tarsal", "Metatarsal", "Ossicle", "Valve", "Shell fragment", "Other"
    };
    /// <summary>
    /// Same values as the Bone layout's SideValues but a separate array. Only the catch-all layout
    /// uses this one.
    /// </summary>
    public static readonly string[] Sides = { "Left", "Right", "Midline", "Bilateral", "Unknown", "N/A" };
    /// <summary>
    /// Full relationship list, used by the catch-all layout. Stored layouts carry their own shorter
    /// lists, and the Tooth list adds "Part of dentition", which is not here.
    /// </summary>
    public static readonly string[] Relationships =
    {
        "Component of", "Part of", "Anatomical element of", "Part of skeleton", "Counterpart of",
        "Same slab as", "Fragment of", "Detached from", "Cast of", "Replica of", "Mold of",
        "Associated with", "Other"
    };
    public static readonly string[] ConfidenceLevels = { "Confirmed", "Probable", "Possible", "Tentative" };

    /// <summary>
    /// Skeletal regions offered by the Bone and Skeletal element layouts; unlike ElementCategories,
    /// it leaves out Dentition and Shell / exoskeleton. Its eight entries are exactly the keys of
    /// BoneDetailsByCategory, so every region a user can pick narrows the detail list in
    /// GetDetails.
    /// </summary>
    private static readonly string[] BoneCategories =
    {
        "Skull", "Axial skeleton", "Pectoral girdle", "Forelimb", "Pelvic girdle", "Hindlimb",
        "Dermal element", "Other"
    };

    /// <summary>
    /// Region-specific element lists keyed without regard to case, so GetDetails("Bone", " forelimb
    /// ") finds the Forelimb entry after trimming and returns its seven names. Phalanx appears
    /// under both Forelimb and Hindlimb.
    /// </summary>
    private static readonly Dictionary<string, string[]> BoneDetailsByCategory =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Skull"] = new[] { "Skull", "Cranium", "Mandible", "Maxilla", "Premaxilla", "Dentary", "Quadrate", "Other" },
            ["Axial skeleton"] = new[] { "Vertebra", "Cervical vertebra", "Dorsal vertebra", "Sacral vertebra", "Caudal vertebra", "Rib", "Sternum", "Gastralium", "Other" },
            ["Pectoral girdle"] = new[] { "Scapula", "Coracoid", "Clavicle", "Interclavicle", "Other" },
            ["Forelimb"] = new[] { "Humerus", "Radius", "Ulna", "Carpal", "Metacarpal", "Phalanx", "Other" },
            ["Pelvic girdle"] = new[] { "Pelvis", "Ilium", "Ischium", "Pubis", "Other" },
            ["Hindlimb"] = new[] { "Femur", "Tibia", "Fibula", "Astragalus", "Calcaneum", "Tarsal", "Metatarsal", "Phalanx", "Other" },
            ["Dermal element"] = new[] { "Osteoderm", "Scute", "Dermal plate", "Other" },
            ["Other"] = new[] { "Other" }
        };

    /// <summary>
    /// Layout for the Component type. GetDefinition returns it directly for null or blank input,
    /// and Definitions stores this same instance under "Component", so both paths give one object.
    /// </summary>
    private static readonly TypeDefinition Generic = new()
    {
        Type = "Component", ShowCategory = true, CategoryLabel = "Component class",
        Categories = new[] { "Physical part", "Prepared piece", "Associated piece", "Reference piece", "Other" },
        ShowDetail = true, DetailLabel = "Component detail", Details = new[] { "Component", "Section", "Piece", "Other" },
        ShowSide = false, ShowPosition = true, PositionLabel = "Position / no.", PositionPlaceholder = "Optional component position or number",
        Relationships = new[] { "Component of", "Part of", "Other" }, DefaultRelationship = "Component of"
    };

    /// <summary>
    /// Stored layouts keyed by type name ignoring case, so "bone" and "BONE" both reach the entry
    /// whose Type is "Bone". Static initializers run top to bottom, so Generic, BoneCategories and
    /// AnatomicalElements must stay above this field; placed below it, the entries reading them
    /// would capture null. Each stored entry is one shared instance handed to every caller.
    /// </summary>
    private static readonly Dictionary<string, TypeDefinition> Definitions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Component"] = Generic,
            ["Main specimen / assemblage"] = new()
            {
                Type = "Main specimen / assemblage", ShowCategory = true, CategoryLabel = "Main record kind",
                Categories = new[] { "Single individual", "Partial skeleton", "Assemblage", "Composite specimen", "Multi-piece specimen", "Other" },
                ShowDetail = false, ShowSide = false, ShowPosition = false,
                Relationships = new[] { "Component of", "Part of", "Other" }, DefaultRelationship = "Component of"
            },
            ["Partial skeleton"] = new()
            {
                Type = "Partial skeleton", ShowCategory = true, CategoryLabel = "Skeleton record",
                Categories = new[] { "Partial skeleton", "Associated skeleton", "Disarticulated skeleton", "Skeletal assemblage", "Other" },
                ShowDetail = false, ShowSide = false, ShowPosition = false,
                Relationships = new[] { "Part of", "Component of", "Other" }, DefaultRelationship = "Part of"
            },
            ["Bone"] = new()
            {
                Type = "Bone", ShowCategory = true, CategoryLabel = "Skeletal region", Categories = BoneCategories,
                ShowDetail = true, DetailLabel = "Anatomical element", Details = AnatomicalElements,
                ShowSide = true, SideLabel = "Side", SideValues = new[] { "Left", "Right", "Midline", "Bilateral", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Position / number", PositionPlaceholder = "e.g. Cervical 3, Rib 7, proximal fragment",
                Relationships = new[] { "Anatomical element of", "Part of skeleton", "Part of", "Associated with", "Other" },
                DefaultRelationship = "Anatomical element of"
            },
            ["Skeletal element"] = new()
            {
                Type = "Skeletal element", ShowCategory = true, CategoryLabel = "Skeletal region", Categories = BoneCategories,
                ShowDetail = true, DetailLabel = "Anatomical element", Details = AnatomicalElements,
                ShowSide = true, SideLabel = "Side", SideValues = new[] { "Left", "Right", "Midline", "Bilateral", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Position / number", PositionPlaceholder = "Optional anatomical position or serial number",
                Relationships = new[] { "Anatomical element of", "Part of skeleton", "Part of", "Other" },
                DefaultRelationship = "Anatomical element of"
            },
            ["Tooth"] = new()
            {
                Type = "Tooth", ShowCategory = true, CategoryLabel = "Dentition",
                Categories = new[] { "Isolated tooth", "Tooth row", "Tooth plate", "Upper dentition", "Lower dentition", "Unknown", "Other" },
                ShowDetail = true, DetailLabel = "Tooth type",
                Details = new[] { "Tooth", "Incisor", "Canine", "Premolar", "Molar", "Tusk", "Anterior tooth", "Anterolateral tooth", "Lateral tooth", "Posterior tooth", "Symphyseal tooth", "Other" },
                ShowSide = true, SideLabel = "Jaw / side",
                SideValues = new[] { "Upper left", "Upper right", "Lower left", "Lower right", "Upper", "Lower", "Left", "Right", "Midline", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Tooth position", PositionPlaceholder = "e.g. A1, L4, position 7",
                Relationships = new[] { "Anatomical element of", "Part of dentition", "Part of skeleton", "Associated with", "Other" },
                DefaultRelationship = "Anatomical element of"
            },
            ["Shell"] = CreateShellDefinition("Shell"), ["Valve"] = CreateShellDefinition("Valve"),
            ["Slab"] = new()
            {
                Type = "Slab", ShowCategory = true, CategoryLabel = "Slab role",
                Categories = new[] { "Main slab", "Counterpart slab", "Slab fragment", "Matrix slab", "Display slab", "Unknown", "Other" },
                ShowDetail = false, ShowSide = true, SideLabel = "Face",
                SideValues = new[] { "A", "B", "Upper", "Lower", "Obverse", "Reverse", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Fragment / piece no.",
                PositionPlaceholder = "Optional slab piece or fragment number",
                Relationships = new[] { "Part of", "Counterpart of", "Same slab as", "Fragment of", "Component of", "Other" },
                DefaultRelationship = "Part of"
            },
            ["Counterpart"] = new()
            {
                Type = "Counterpart", ShowCategory = true, CategoryLabel = "Counterpart kind",
                Categories = new[] { "Counterpart slab", "Counterpart fragment", "Split pair", "Unknown", "Other" },
                ShowDetail = false, ShowSide = true, SideLabel = "Face",
                SideValues = new[] { "A", "B", "Upper", "Lower", "Obverse", "Reverse", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Piece no.", PositionPlaceholder = "Optional counterpart piece number",
                Relationships = new[] { "Counterpart of", "Same slab as", "Part of", "Other" },
                DefaultRelationship = "Counterpart of"
            },
            ["Fragment"] = new()
            {
                Type = "Fragment", ShowCategory = true, CategoryLabel = "Fragment type",
                Categories = new[] { "Bone fragment", "Shell fragment", "Slab fragment", "Matrix fragment", "Plant fragment", "Unidentified fragment", "Other" },
                ShowDetail = true, DetailLabel = "Part represented",
                Details = new[] { "Proximal part", "Distal part", "Anterior part", "Posterior part", "Central part", "Edge fragment", "Unknown", "Other" },
                ShowSide = false, ShowPosition = true, PositionLabel = "Fragment no.",
                PositionPlaceholder = "Optional fragment or reconstruction number",
                Relationships = new[] { "Fragment of", "Detached from", "Part of", "Component of", "Other" },
                DefaultRelationship = "Fragment of"
            },
            ["Block"] = new()
            {
                Type = "Block", ShowCategory = true, CategoryLabel = "Block role",
                Categories = new[] { "Main block", "Matrix block", "Prepared block", "Block fragment", "Unknown", "Other" },
                ShowDetail = false, ShowSide = true, SideLabel = "Face",
                SideValues = new[] { "A", "B", "Upper", "Lower", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Block / piece no.",
                PositionPlaceholder = "Optional block or piece number",
                Relationships = new[] { "Part of", "Fragment of", "Component of", "Other" },
                DefaultRelationship = "Part of"
            },
            ["Cast"] = new()
            {
                Type = "Cast", ShowCategory = true, CategoryLabel = "Cast type",
                Categories = new[] { "Research cast", "Display cast", "Reference cast", "Replica", "Unknown", "Other" },
                ShowDetail = false, ShowSide = false, ShowPosition = true,
                PositionLabel = "Cast / copy no.", PositionPlaceholder = "Optional cast or copy number",
                Relationships = new[] { "Cast of", "Replica of", "Component of", "Other" },
                DefaultRelationship = "Cast of"
            },
            ["Mold"] = new()
            {
                Type = "Mold", ShowCategory = true, CategoryLabel = "Mold type",
                Categories = new[] { "Internal mold", "External mold", "Natural mold", "Artificial mold", "Unknown", "Other" },
                ShowDetail = false, ShowSide = false, ShowPosition = true,
                PositionLabel = "Mold / piece no.", PositionPlaceholder = "Optional mold or piece number",
                Relationships = new[] { "Mold of", "Part of", "Component of", "Other" },
                DefaultRelationship = "Mold of"
            },
            ["Associated fossil"] = new()
            {
                Type = "Associated fossil", ShowCategory = true, CategoryLabel = "Association type",
                Categories = new[] { "Associated fauna", "Associated flora", "Same slab", "Same horizon", "Same collecting event", "Possible same individual", "Other" },
                ShowDetail = false, ShowSide = false, ShowPosition = false,
                Relationships = new[] { "Associated with", "Same slab as", "Part of", "Other" },
                DefaultRelationship = "Associated with"
            },
            ["Other"] = new()
            {
                Type = "Other", ShowCategory = true, CategoryLabel = "Category", Categories = new[] { "Other" },
                ShowDetail = true, DetailLabel = "Detail", Details = new[] { "Other" },
                ShowSide = true, SideLabel = "Side / orientation",
                SideValues = new[] { "Left", "Right", "A", "B", "Upper", "Lower", "Unknown", "N/A" },
                ShowPosition = true, PositionLabel = "Position / no.",
                PositionPlaceholder = "Optional position or number",
                Relationships = new[] { "Component of", "Part of", "Associated with", "Other" },
                DefaultRelationship = "Component of"
            }
        };

    /// <summary>
    /// Builds the Shell and Valve layouts, which differ only in Type. Each call creates fresh
    /// arrays, so the two entries share none. Being a method, it can be called from the Definitions
    /// initializer wherever it sits in the class.
    /// </summary>
    private static TypeDefinition CreateShellDefinition(string type) => new()
    {
        Type = type, ShowCategory = true, CategoryLabel = "Shell element",
        Categories = new[] { "Complete shell", "Articulated shell", "Valve", "Shell fragment", "Internal mold", "External mold", "Unknown", "Other" },
        ShowDetail = true, DetailLabel = "Valve / element",
        Details = new[] { "Left valve", "Right valve", "Dorsal valve", "Ventral valve", "Articulated shell", "Shell fragment", "Ossicle", "Other" },
        ShowSide = true, SideLabel = "Orientation", SideValues = new[] { "Left", "Right", "Dorsal", "Ventral", "Anterior", "Posterior", "Unknown", "N/A" },
        ShowPosition = true, PositionLabel = "Element / piece no.",
        PositionPlaceholder = "Optional valve, element, or piece number",
        Relationships = new[] { "Anatomical element of", "Part of", "Fragment of", "Counterpart of", "Other" },
        DefaultRelationship = "Part of"
    };

    /// <summary>
    /// Resolves a type name to its layout. Known names return the stored instance and blank input
    /// returns Generic. Anything else gets a new catch-all instance on each call, whose Type keeps
    /// the caller's trimmed text: " Ammonite " yields Type "Ammonite" with the full category,
    /// element, side and relationship lists.
    /// </summary>
    public static TypeDefinition GetDefinition(string? componentType)
    {
        // Null becomes empty and outer spaces are removed, so "  Tooth " matches the Tooth key.
        string type = (componentType ?? string.Empty).Trim();
        if (type.Length == 0) return Generic;
        // The catch-all reuses the public static arrays rather than copies, so its lists are the
        // same objects as ElementCategories, AnatomicalElements, Sides and Relationships. Inside
        // the initializer, the right-hand Relationships names the static field, not the property
        // being set.
        return Definitions.TryGetValue(type, out TypeDefinition? definition) ? definition : new TypeDefinition
        {
            Type = type, ShowCategory = true, CategoryLabel = "Category", Categories = ElementCategories,
            ShowDetail = true, DetailLabel = "Detail / anatomy", Details = AnatomicalElements,
            ShowSide = true, SideLabel = "Side / orientation", SideValues = Sides,
            ShowPosition = true, PositionLabel = "Position / no.", PositionPlaceholder = "Optional position or number",
            Relationships = Relationships, DefaultRelationship = "Component of"
        };
    }

    /// <summary>
    /// Returns the detail choices for a type, narrowed by region only for Bone and Skeletal
    /// element. For example, ("Bone", "Hindlimb") gives the nine hindlimb names; ("Bone",
    /// "Dentition") finds no key and gives AnatomicalElements; ("Tooth", "Skull") ignores the
    /// category and gives the Tooth details.
    /// </summary>
    public static IReadOnlyList<string> GetDetails(string? componentType, string? category)
    {
        TypeDefinition definition = GetDefinition(componentType);
        // Compares the resolved definition's Type, so input such as " skeletal ELEMENT " still
        // counts, because the lookup has already mapped it to the stored entry with its canonical
        // Type.
        bool bone = string.Equals(definition.Type, "Bone", StringComparison.OrdinalIgnoreCase)
            || string.Equals(definition.Type, "Skeletal element", StringComparison.OrdinalIgnoreCase);
        // The whitespace check guards the Trim call. A blank or unknown category falls through to
        // the type's full detail list.
        return bone && !string.IsNullOrWhiteSpace(category) && BoneDetailsByCategory.TryGetValue(category.Trim(), out string[]? values)
            ? values
            : definition.Details;
    }

    /// <summary>
    /// Maps an element name to a broad category by checking the groups in order and returning the
    /// first one with an exact match, ignoring case and outer spaces. For example, " cervical
    /// vertebra " gives "Axial skeleton" and "Molar" gives "Dentition". Blank input and names in no
    /// group, such as "Phalanx", "Osteoderm" or "Other", give an empty string.
    /// </summary>
    public static string InferElementCategory(string? anatomicalElement)
    {
        string element = (anatomicalElement ?? string.Empty).Trim();
        if (element.Length == 0) return string.Empty;
        if (MatchesAny(element, "Skull", "Cranium", "Mandible", "Maxilla", "Premaxilla", "Dentary", "Quadrate")) return "Skull";
        if (MatchesAny(element, "Vertebra", "Cervical vertebra", "Dorsal vertebra", "Sacral vertebra", "Caudal vertebra", "Rib", "Sternum", "Gastralium")) return "Axial skeleton";
        if (MatchesAny(element, "Scapula", "Coracoid", "Clavicle", "Interclavicle")) return "Pectoral girdle";
        if (MatchesAny(element, "Humerus", "Radius", "Ulna", "Carpal", "Metacarpal")) return "Forelimb";
        if (MatchesAny(element, "Pelvis", "Ilium", "Ischium", "Pubis")) return "Pelvic girdle";
        if (MatchesAny(element, "Femur", "Tibia", "Fibula", "Astragalus", "Calcaneum", "Tarsal", "Metatarsal")) return "Hindlimb";
        if (MatchesAny(element, "Tooth", "Incisor", "Canine", "Premolar", "Molar", "Tusk", "Anterior tooth", "Anterolateral tooth", "Lateral tooth", "Posterior tooth", "Symphyseal tooth")) return "Dentition";
        if (MatchesAny(element, "Valve", "Left valve", "Right valve", "Dorsal valve", "Ventral valve", "Shell fragment", "Ossicle")) return "Shell / exoskeleton";
        return string.Empty;
    }

    /// <summary>
    /// Treats a null or whitespace value as contained, so an unfilled field passes. Otherwise only
    /// the value is trimmed before a case-insensitive compare: (Sides, " left ") is true, but a
    /// list item with its own padding would not match.
    /// </summary>
    public static bool ContainsValue(IEnumerable<string> values, string? value) =>
        string.IsNullOrWhiteSpace(value) || values.Any(item => string.Equals(item, value.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Exact whole-string match ignoring case, with no trimming; InferElementCategory trims before
    /// calling, so "Rib" matches but "Ribs" does not.
    /// </summary>
    private static bool MatchesAny(string value, params string[] choices) => choices.Any(choice => string.Equals(value, choice, StringComparison.OrdinalIgnoreCase));
}

/*
 * Keeps the catalogue of label-sheet layouts: a fixed set of built-in sheets defined in code, plus
 * JSON definition files in a shared folder that can replace a built-in by id or add custom sheets.
 * LoadAll starts from copies of the built-ins and lets an administrator write any missing built-in
 * files. It then reads every top-level JSON file, normalising and validating each one before it
 * replaces the entry with the same id. SaveCustom and DeleteCustom are administrator-only and
 * route writes, locks and version tracking through SharedJsonFileStore. AverySheetDefinition holds
 * the sheet geometry in inches with snake_case JSON names, and Validate checks that its grid fits
 * the page.
 */
using System.IO;
using System.Text.Json;
using CalteMex.Security;
using CalteMex.Storage;

namespace CalteMex.Labels;

/// <summary>
/// Holds no state apart from the serializer options; every LoadAll call reads the shared folder
/// again, so no catalogue is cached in this class.
/// </summary>
public static class AverySheetCatalogueStore
{
    /// <summary>
    /// Indented output keeps the shared files readable by hand. Case-insensitive matching accepts
    /// property names in any case, for example "Label_Width_Inches".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A single folder under the shared label-template root; LoadAll scans only its top level.
    /// </summary>
    public static string CatalogueRoot => Path.Combine(
        CalteMexStoragePaths.SharedLabelTemplatesRoot,
        "AveryCatalogue");

    public static IReadOnlyList<AverySheetDefinition> LoadAll()
    {
        // The built-in copies form the baseline and are keyed case-insensitively. A file whose id
        // is "AVERY-ADDRESS-5160" therefore replaces the built-in "avery-address-5160" rather than
        // adding a second entry. Clone marks each copy as built-in.
        var byId = BuiltIns()
            .Select(Clone)
            .ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);

        // Only an administrator writes the shared catalogue, so missing
        // built-in definition files are created when an administrator loads it.
        if (CalteMexSession.IsAdministrator)
        {
            // A failure to create the files, such as on a read-only share, is swallowed so the
            // administrator still gets a catalogue.
            try
            {
                EnsureBuiltInDefinitions();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        // If the folder cannot be listed at all, only the in-code built-ins are returned.
        try
        {
            // Files are read in file-name order, so when two files carry the same id, the one
            // whose name sorts last wins.
            if (Directory.Exists(CatalogueRoot))
                foreach (var file in Directory.EnumerateFiles(CatalogueRoot, "*.json", SearchOption.TopDirectoryOnly)
                                             .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        string json = SharedJsonFileStore.ReadText(file, true);
                        // A file containing the JSON literal null deserialises to null and is
                        // skipped. Properties missing from a file keep the class defaults, so a
                        // file without a category ends up as "Adhesive" and sorts after Custom.
                        var definition = JsonSerializer.Deserialize<AverySheetDefinition>(json, JsonOptions);
                        if (definition is null) continue;
                        // Normalising before validating gives blank or absent optional fields
                        // their defaults instead of failing them. A blank id or name still throws,
                        // and the catch below then skips the file.
                        NormaliseDefinition(definition);
                        Validate(definition);
                        // SourcePath and IsBuiltIn are not stored in the JSON, so they are set
                        // here. SaveCustom and DeleteCustom later use SourcePath to find this
                        // file.
                        definition.SourcePath = file;
                        // A file is flagged built-in whenever its id matches a built-in, even if
                        // its contents have since been edited.
                        definition.IsBuiltIn = BuiltIns().Any(built =>
                            string.Equals(built.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
                        // A later file overwrites an earlier entry or a built-in with the same id.
                        byId[definition.Id] = definition;
                    }
                    catch (Exception)
                    {
                        // A malformed third-party JSON file should not block printing.
                    }
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Sorts by category rank, then by smaller labels first (height, then width), then by first
        // product code or, if there is none, by name. For example, 5167 (0.5 in high) comes before
        // 5195 (0.667 in high) within Return Address.
        return byId.Values
            .OrderBy(d => CategorySortKey(d.Category))
            .ThenBy(d => d.LabelHeightInches)
            .ThenBy(d => d.LabelWidthInches)
            .ThenBy(d => d.ProductCodes.FirstOrDefault() ?? d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes a file for each built-in whose file is absent and leaves existing files untouched, so
    /// an administrator's edits to a built-in file survive later loads. Directory or write failures
    /// other than the race handled below reach the caller; LoadAll swallows them.
    /// </summary>
    public static void EnsureBuiltInDefinitions()
    {
        Directory.CreateDirectory(CatalogueRoot);
        foreach (var definition in BuiltIns())
        {
            // The file name comes from the id by the same rule SaveCustom uses for new
            // definitions. A saved definition with no SourcePath and a built-in's id therefore
            // maps to that built-in's file.
            string path = Path.Combine(CatalogueRoot, SafeFileName(definition.Id) + ".json");
            if (File.Exists(path)) continue;
            string json = JsonSerializer.Serialize(definition, JsonOptions);

            // Several CalteMex computers may open the same shared library at
            // the same time. Never let two of them overwrite the same default
            // definition while creating missing files.
            try
            {
                // Another computer may create the same default at the same moment; both write the
                // same built-in content. An IOException is ignored only when the file now exists;
                // any other IOException is rethrown.
                SharedJsonFileStore.WriteJsonText(path, json, backupExisting: false);
            }
            catch (IOException)
            {
                if (!File.Exists(path)) throw;
            }
        }
    }

    /// <summary>
    /// Saves a normalised copy, never the caller's object, and returns the path it wrote. Throws
    /// for non-administrators and, through Validate, for a definition that is incomplete or does
    /// not fit its page.
    /// </summary>
    public static string SaveCustom(AverySheetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!CalteMexSession.IsAdministrator)
            throw new UnauthorizedAccessException(
                "Only a CalteMex administrator can change the shared label-sheet catalogue.");

        var saved = definition.Clone();
        NormaliseDefinition(saved);
        Validate(saved);
        // Both fields are JSON-ignored, so clearing them only keeps the in-memory copy consistent
        // and does not change the written file.
        saved.IsBuiltIn = false;
        saved.SourcePath = string.Empty;

        Directory.CreateDirectory(CatalogueRoot);
        // A definition loaded from disk is written back to its own file. A new one gets a file
        // named from its id, such as "custom-1a2b3c4d5e.json".
        string path = string.IsNullOrWhiteSpace(definition.SourcePath)
            ? Path.Combine(CatalogueRoot, SafeFileName(saved.Id) + ".json")
            : Path.GetFullPath(definition.SourcePath);
        string json = JsonSerializer.Serialize(saved, JsonOptions);
        // A backup is requested only when an existing file is being replaced.
        SharedJsonFileStore.WriteJsonText(path, json, backupExisting: File.Exists(path));
        return path;
    }

    /// <summary>
    /// Removes the definition's source file. It does nothing if the definition has no SourcePath,
    /// as with an in-code built-in copy, or if the file is already gone.
    /// </summary>
    public static void DeleteCustom(AverySheetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!CalteMexSession.IsAdministrator)
            throw new UnauthorizedAccessException(
                "Only a CalteMex administrator can change the shared label-sheet catalogue.");

        if (string.IsNullOrWhiteSpace(definition.SourcePath) || !File.Exists(definition.SourcePath))
            return;
        string path = Path.GetFullPath(definition.SourcePath);
        // The lock is released when the method returns, so it covers the change check, the delete
        // and forgetting the tracked version.
        using var _ = SharedJsonFileStore.AcquireWriteLock(path);
        // The check runs before File.Delete, so if it throws, the file is left in place.
        SharedJsonFileStore.ThrowIfChangedSinceLastRead(path);
        File.Delete(path);
        SharedJsonFileStore.ForgetTrackedVersion(path);
    }

    /// <summary>
    /// The id is "custom-" followed by the first 10 of the 32 hex digits of a new GUID; the "N"
    /// format has no hyphens. The geometry matches the 5160 address built-in: 3 columns × 10 rows
    /// of 2.625 × 1 in labels, which passes Validate on Letter.
    /// </summary>
    public static AverySheetDefinition CreateCustomDefault() => new()
    {
        Id = "custom-" + Guid.NewGuid().ToString("N")[..10],
        Manufacturer = "Custom",
        Name = "Custom label sheet",
        Category = "Custom",
        ProductCodes = new List<string>(),
        Description = "User-defined commercial/pre-cut label sheet.",
        PaperName = "Letter",
        PaperWidthInches = 8.5,
        PaperHeightInches = 11,
        LabelWidthInches = 2.625,
        LabelHeightInches = 1,
        LeftMarginInches = 0.1875,
        TopMarginInches = 0.5,
        HorizontalGapInches = 0.125,
        VerticalGapInches = 0,
        Columns = 3,
        Rows = 10,
        ContentProfile = "AutoSpecimen"
    };

    /// <summary>
    /// Copies a built-in and marks the copy built-in, because the in-code definitions leave
    /// IsBuiltIn at its default of false.
    /// </summary>
    private static AverySheetDefinition Clone(AverySheetDefinition d)
    {
        var copy = d.Clone();
        copy.IsBuiltIn = true;
        return copy;
    }

    /// <summary>
    /// Creates new objects on each enumeration. None of these sets a paper size, so each uses the
    /// class defaults of Letter, 8.5 × 11 in, portrait. Each fits under Validate's rule; for
    /// example, 5167 is 0.3 + 4 × 1.75 + 3 × 0.3 = 8.2 in wide and 0.5 + 20 × 0.5 = 10.5 in high.
    /// </summary>
    private static IEnumerable<AverySheetDefinition> BuiltIns()
    {
        yield return new AverySheetDefinition
        {
            Id = "avery-return-5167",
            Manufacturer = "Avery",
            Name = "Return Address — 1/2 × 1-3/4 in",
            Category = "Return Address",
            ProductCodes = new() { "5167", "5267", "5967", "8167" },
            Description = "80 small return-address labels per Letter sheet. Compatible with CalteMex's existing five Avery label lines.",
            LabelWidthInches = 1.75,
            LabelHeightInches = 0.5,
            LeftMarginInches = 0.3,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.3,
            VerticalGapInches = 0,
            Columns = 4,
            Rows = 20,
            ContentProfile = "LegacyAveryLines",
            Notes = "Avery template family 5167/5267/5967/8167; print at 100% / Actual Size."
        };
        // The height is written as 2.0 / 3.0 so the division is floating-point; 15 rows give 0.5 +
        // 15 × 2/3 = 10.5 in.
        yield return new AverySheetDefinition
        {
            Id = "avery-return-5195",
            Manufacturer = "Avery",
            Name = "Return Address — 2/3 × 1-3/4 in",
            Category = "Return Address",
            ProductCodes = new() { "5195", "8195", "18294" },
            Description = "60 return-address labels per Letter sheet; slightly taller than the 5167/5267 family.",
            LabelWidthInches = 1.75,
            LabelHeightInches = 2.0 / 3.0,
            LeftMarginInches = 0.3,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.3,
            VerticalGapInches = 0,
            Columns = 4,
            Rows = 15,
            ContentProfile = "CompactSpecimen"
        };
        yield return new AverySheetDefinition
        {
            Id = "avery-address-5160",
            Manufacturer = "Avery",
            Name = "Address — 1 × 2-5/8 in",
            Category = "Address",
            ProductCodes = new() { "5160", "8160", "18160", "18660" },
            Description = "30 address labels per Letter sheet. A useful medium specimen-label size.",
            LabelWidthInches = 2.625,
            LabelHeightInches = 1,
            LeftMarginInches = 0.1875,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.125,
            VerticalGapInches = 0,
            Columns = 3,
            Rows = 10,
            ContentProfile = "CompactSpecimen"
        };
        yield return new AverySheetDefinition
        {
            Id = "avery-address-5161",
            Manufacturer = "Avery",
            Name = "Address — 1 × 4 in",
            Category = "Address",
            ProductCodes = new() { "5161", "8161" },
            Description = "20 wide address labels per Letter sheet, suitable for longer formation and locality text.",
            LabelWidthInches = 4,
            LabelHeightInches = 1,
            LeftMarginInches = 0.15625,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.1875,
            VerticalGapInches = 0,
            Columns = 2,
            Rows = 10,
            ContentProfile = "CompactSpecimen"
        };
        yield return new AverySheetDefinition
        {
            Id = "avery-shipping-5163",
            Manufacturer = "Avery",
            Name = "Shipping — 2 × 4 in",
            Category = "Shipping / Large",
            ProductCodes = new() { "5163", "8163", "8463", "55163", "94207" },
            Description = "10 large 2 × 4 inch labels per Letter sheet. Suitable for detailed specimen or drawer labels.",
            LabelWidthInches = 4,
            LabelHeightInches = 2,
            LeftMarginInches = 0.15625,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.1875,
            VerticalGapInches = 0,
            Columns = 2,
            Rows = 5,
            ContentProfile = "DetailedSpecimen"
        };
        yield return new AverySheetDefinition
        {
            Id = "avery-shipping-5164",
            Manufacturer = "Avery",
            Name = "Shipping — 3-1/3 × 4 in",
            Category = "Shipping / Large",
            ProductCodes = new() { "5164", "8164", "55164" },
            Description = "6 large 3-1/3 × 4 inch labels per Letter sheet. Useful for specimen boxes, trays, and educational displays.",
            LabelWidthInches = 4,
            LabelHeightInches = 10.0 / 3.0,
            LeftMarginInches = 0.15625,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.1875,
            VerticalGapInches = 0,
            Columns = 2,
            Rows = 3,
            ContentProfile = "DetailedSpecimen"
        };
        yield return new AverySheetDefinition
        {
            Id = "avery-shipping-5168",
            Manufacturer = "Avery",
            Name = "Shipping — 3-1/2 × 5 in",
            Category = "Shipping / Large",
            ProductCodes = new() { "5168", "8168", "27950", "95935" },
            Description = "4 large 3-1/2 × 5 inch labels per Letter sheet. Suitable for large specimen boxes and educational labels.",
            LabelWidthInches = 3.5,
            LabelHeightInches = 5,
            LeftMarginInches = 0.5,
            TopMarginInches = 0.5,
            HorizontalGapInches = 0.5,
            VerticalGapInches = 0,
            Columns = 2,
            Rows = 2,
            ContentProfile = "DetailedSpecimen"
        };
        // Fills the page exactly: 8.5 in wide with no margin and 2 × 5.5 = 11 in high, so its grid
        // equals the page size and needs no tolerance.
        yield return new AverySheetDefinition
        {
            Id = "avery-shipping-5126",
            Manufacturer = "Avery",
            Name = "Shipping — 5-1/2 × 8-1/2 in",
            Category = "Shipping / Large",
            ProductCodes = new() { "5126", "8126", "8426" },
            Description = "2 half-sheet 5-1/2 × 8-1/2 inch labels per Letter sheet for very large boxes or display panels.",
            LabelWidthInches = 8.5,
            LabelHeightInches = 5.5,
            LeftMarginInches = 0,
            TopMarginInches = 0,
            HorizontalGapInches = 0,
            VerticalGapInches = 0,
            Columns = 1,
            Rows = 2,
            ContentProfile = "DetailedSpecimen"
        };
    }

    /// <summary>
    /// Trims text, turns null text into empty strings, and gives a blank manufacturer, category,
    /// paper name or content profile its default. Product codes lose blanks and case-insensitive
    /// duplicates, keeping the first spelling: [" 5160", "5160 ", ""] becomes ["5160"].
    /// </summary>
    private static void NormaliseDefinition(AverySheetDefinition d)
    {
        d.Id = (d.Id ?? string.Empty).Trim();
        d.Manufacturer = string.IsNullOrWhiteSpace(d.Manufacturer) ? "Custom" : d.Manufacturer.Trim();
        d.Name = (d.Name ?? string.Empty).Trim();
        d.Category = string.IsNullOrWhiteSpace(d.Category) ? "Custom" : d.Category.Trim();
        d.ProductCodes = (d.ProductCodes ?? [])
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        d.Description = (d.Description ?? string.Empty).Trim();
        d.PaperName = string.IsNullOrWhiteSpace(d.PaperName) ? "Letter" : d.PaperName.Trim();
        d.ContentProfile = string.IsNullOrWhiteSpace(d.ContentProfile) ? "AutoSpecimen" : d.ContentProfile.Trim();
        d.Notes = (d.Notes ?? string.Empty).Trim();
    }

    /// <summary>
    /// Rejects a missing id or name, non-positive paper sizes, label sizes or grid counts, and
    /// negative margins or gaps. It then checks that the grid fits the page.
    /// </summary>
    public static void Validate(AverySheetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(definition.Id))
            throw new InvalidDataException("The label-sheet definition requires an id.");
        if (string.IsNullOrWhiteSpace(definition.Name))
            throw new InvalidDataException("The label-sheet definition requires a name.");
        if (definition.PaperWidthInches <= 0 || definition.PaperHeightInches <= 0)
            throw new InvalidDataException("Paper dimensions must be greater than zero.");
        if (definition.LabelWidthInches <= 0 || definition.LabelHeightInches <= 0)
            throw new InvalidDataException("Label dimensions must be greater than zero.");
        if (definition.Columns <= 0 || definition.Rows <= 0)
            throw new InvalidDataException("Rows and columns must be greater than zero.");
        if (definition.LeftMarginInches < 0 || definition.TopMarginInches < 0 ||
            definition.HorizontalGapInches < 0 || definition.VerticalGapInches < 0)
            throw new InvalidDataException("Margins and gaps cannot be negative.");

        // Landscape swaps the paper dimensions, so a landscape Letter page is 11 in wide and 8.5
        // in high.
        double pageWidth = definition.Landscape ? definition.PaperHeightInches : definition.PaperWidthInches;
        double pageHeight = definition.Landscape ? definition.PaperWidthInches : definition.PaperHeightInches;
        // Only the left and top margins are counted, so a grid can end flush with the right or
        // bottom edge. For 5160 the width is 0.1875 + 3 × 2.625 + 2 × 0.125 = 8.3125 in.
        double gridWidth = definition.LeftMarginInches +
                           (definition.Columns * definition.LabelWidthInches) +
                           (Math.Max(0, definition.Columns - 1) * definition.HorizontalGapInches);
        double gridHeight = definition.TopMarginInches +
                            (definition.Rows * definition.LabelHeightInches) +
                            (Math.Max(0, definition.Rows - 1) * definition.VerticalGapInches);
        // The 0.02 in of slack covers rounding in fractional sizes such as 10/3 in. A grid up to
        // 8.52 in wide therefore passes on portrait Letter.
        if (gridWidth > pageWidth + 0.02)
            throw new InvalidDataException($"The label grid is {gridWidth:0.###} in wide but the page is only {pageWidth:0.###} in wide.");
        if (gridHeight > pageHeight + 0.02)
            throw new InvalidDataException($"The label grid is {gridHeight:0.###} in high but the page is only {pageHeight:0.###} in high.");
    }

    /// <summary>
    /// Orders catalogue categories: return address, address, shipping / large,
    /// custom, then any other category.
    /// </summary>
    private static int CategorySortKey(string? category)
    {
        // A null category matches no case and ranks 4. Matching ignores case and surrounding
        // spaces.
        return category?.Trim().ToUpperInvariant() switch
        {
            "RETURN ADDRESS" => 0,
            "ADDRESS" => 1,
            "SHIPPING / LARGE" => 2,
            "CUSTOM" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name on this platform with '_' and then
    /// trims. For example, "a/b" becomes "a_b".
    /// </summary>
    private static string SafeFileName(string value)
    {
        string safe = value;
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        return safe.Trim();
    }
}

/// <summary>
/// Describes one label-sheet layout, with every length in inches. Properties marked JsonIgnore are
/// runtime or derived values that are not written to definition files; the others use snake_case
/// names.
/// </summary>
public sealed class AverySheetDefinition
{
    [System.Text.Json.Serialization.JsonPropertyName("landscape")]
    public bool Landscape { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("vertical_gap_inches")]
    public double VerticalGapInches { get; set; }

    /// <summary>Runtime source marker. Not serialized back into a definition file.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Each count is clamped to at least 1, so 0 columns with 10 rows still reports 10 labels; 5167
    /// gives 4 × 20 = 80.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int LabelsPerPage => Math.Max(1, Columns) * Math.Max(1, Rows);

    /// <summary>
    /// For example "5160 / 8160 / 18160 / 18660"; it is empty when there are no codes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProductCodeDisplay => ProductCodes.Count == 0
        ? string.Empty
        : string.Join(" / ", ProductCodes);

    /// <summary>
    /// For example "Avery 5160 / 8160 / 18160 / 18660 — Address — 1 × 2-5/8 in". With no codes, the
    /// default custom sheet reads "Custom Custom label sheet". The outer Trim drops the trailing
    /// space when Name is empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName
    {
        get
        {
            string manufacturer = string.IsNullOrWhiteSpace(Manufacturer) ? string.Empty : Manufacturer.Trim() + " ";
            string codes = ProductCodeDisplay;
            if (!string.IsNullOrWhiteSpace(codes))
                return (manufacturer + codes + " — " + Name).Trim();
            return (manufacturer + Name).Trim();
        }
    }

    /// <summary>
    /// The product-code list is copied, so editing the clone's codes leaves the original's list
    /// unchanged, and a null list becomes empty. IsBuiltIn and SourcePath are copied too, and
    /// SaveCustom relies on the original keeping its SourcePath.
    /// </summary>
    public AverySheetDefinition Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        Id = Id,
        Manufacturer = Manufacturer,
        Name = Name,
        Category = Category,
        ProductCodes = ProductCodes?.ToList() ?? [],
        Description = Description,
        PaperName = PaperName,
        PaperWidthInches = PaperWidthInches,
        PaperHeightInches = PaperHeightInches,
        Landscape = Landscape,
        LabelWidthInches = LabelWidthInches,
        LabelHeightInches = LabelHeightInches,
        LeftMarginInches = LeftMarginInches,
        TopMarginInches = TopMarginInches,
        HorizontalGapInches = HorizontalGapInches,
        VerticalGapInches = VerticalGapInches,
        Columns = Columns,
        Rows = Rows,
        ContentProfile = ContentProfile,
        Notes = Notes,
        IsBuiltIn = IsBuiltIn,
        SourcePath = SourcePath
    };

    /// <summary>
    /// Makes string conversion, including string interpolation, produce DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// Written to each file; nothing in this store reads it back to change behaviour.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// These defaults apply when a file omits a property. NormaliseDefinition replaces only blank
    /// or null values, so the defaults survive loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = "Avery";

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("category")]
    public string Category { get; set; } = "Adhesive";

    [System.Text.Json.Serialization.JsonPropertyName("product_codes")]
    public List<string> ProductCodes { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("paper_name")]
    public string PaperName { get; set; } = "Letter";

    /// <summary>
    /// Together with the defaults below, an empty definition describes the 5167 return-address
    /// sheet on portrait Letter.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("paper_width_inches")]
    public double PaperWidthInches { get; set; } = 8.5;

    [System.Text.Json.Serialization.JsonPropertyName("paper_height_inches")]
    public double PaperHeightInches { get; set; } = 11;

    [System.Text.Json.Serialization.JsonPropertyName("label_width_inches")]
    public double LabelWidthInches { get; set; } = 1.75;

    [System.Text.Json.Serialization.JsonPropertyName("label_height_inches")]
    public double LabelHeightInches { get; set; } = 0.5;

    [System.Text.Json.Serialization.JsonPropertyName("left_margin_inches")]
    public double LeftMarginInches { get; set; } = 0.3;

    [System.Text.Json.Serialization.JsonPropertyName("top_margin_inches")]
    public double TopMarginInches { get; set; } = 0.5;

    [System.Text.Json.Serialization.JsonPropertyName("horizontal_gap_inches")]
    public double HorizontalGapInches { get; set; } = 0.3;

    [System.Text.Json.Serialization.JsonPropertyName("columns")]
    public int Columns { get; set; } = 4;

    [System.Text.Json.Serialization.JsonPropertyName("rows")]
    public int Rows { get; set; } = 20;

    [System.Text.Json.Serialization.JsonPropertyName("content_profile")]
    public string ContentProfile { get; set; } = "AutoSpecimen";

    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// LoadAll sets this to the file a definition came from. It is empty for in-code built-ins and
    /// new definitions, and in that case SaveCustom creates a file named from the id.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SourcePath { get; set; } = string.Empty;
}

/*
 * Renders an already loaded specimen record into a multi-page A4 PDF with PDFsharp, either to a
 * file or to a byte array. CreatePdf takes a process-wide lock. It makes a JSON round-trip copy of
 * the record, optionally redacted by the locality privacy policy, then drives the nested renderer
 * through the cover, data sections, images and Finish before saving. Section content comes from a
 * reflection walk (Describe and TryText) that flattens nested objects into label/value rows with
 * humanized labels. CreatePdfBytes renders through a temporary file on an STA thread and returns
 * that file's bytes.
 */
using System.Collections;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.LocationTracking;
using CalteMex.Privacy;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PhoneScanner;

namespace CalteMex.Pdf;

/// <summary>
/// PDFsharp-backed report generator for a complete specimen entity.
/// The service never reads from or writes to the database; it works from the
/// already-loaded <see cref="MuseumSpecimenRecord"/> entity.
/// </summary>
public sealed class SpecimenPdfService
{
    /// <summary>
    /// Page layout constants in PDF points (1/72 inch). Margin also serves as the y position of the
    /// header rule and as the first content y on pages without a header.
    /// </summary>
    private const double Margin = 42;
    private const double HeaderHeight = 42;
    private const double FooterHeight = 25;
    /// <summary>
    /// Width of the left label column in DrawKeyValue; values start at Margin + 155 and wrap within
    /// the remaining width less 10.
    /// </summary>
    private const double LabelColumnWidth = 155;

    /// <summary>
    /// Every render, including those started by CreatePdfBytes, passes through the static
    /// PdfSharpGate lock, so only one PDF is built at a time across all instances.
    /// </summary>
    public SpecimenPdfResult CreatePdf(MuseumSpecimenRecord sourceRecord, string outputPath, SpecimenPdfOptions? options = null)
    {
        lock (PdfSharpGate)
        {
            return CreatePdfCore(sourceRecord, outputPath, options);
        }
    }

    /// <summary>
    /// Validates the inputs, then runs the render steps in a fixed order. phase is updated before
    /// each step so that a failure message names the step that failed.
    /// </summary>
    private static SpecimenPdfResult CreatePdfCore(MuseumSpecimenRecord sourceRecord, string outputPath, SpecimenPdfOptions? options)
    {
        ArgumentNullException.ThrowIfNull(sourceRecord);
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("A PDF output path is required.", nameof(outputPath));

        options ??= new SpecimenPdfOptions();
        // Creates the target folder so that Save does not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // PDFsharp draws only with fonts a resolver hands it; this one finds them on the machine.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new SpecimenPdfFontResolver();

        var phase = "preparing specimen data";

        try
        {
            // Works on a copy, so redaction never changes the caller's entity. localityRedacted is
            // reported in the result and controls the notice on the cover.
            var record = CloneForReport(sourceRecord, options.ApplySensitiveLocalityProtection, out var localityRedacted);

            phase = "creating PDF document";

            using var document = new PdfDocument();

            document.Info.Title = SpecimenTitle(record);
            document.Info.Subject = "CalteMex specimen dossier";
            document.Info.Author = "CalteMex";
            document.Info.Creator = "CalteMex";

            phase = "rendering cover page";

            // The renderer owns the page and cursor state. Its public methods must run in this
            // order with Finish last, because Finish draws the final footer and releases the open
            // page graphics.
            var writer = new SpecimenPdfRenderer(document, record, localityRedacted);
            writer.RenderCover();

            phase = "rendering specimen sections";

            writer.RenderSections(options.IncludeEmptySections);

            var imageCount = 0;

            if (options.IncludeImages)
            {
                phase = "rendering specimen images";

                // Only image files that exist on disk are returned. imageCount counts the images
                // actually drawn, which is lower when a file fails to load.
                var images = ResolveImages(record, options.RecordPath);
                imageCount = writer.RenderImages(images);
            }

            phase = "finalizing PDF graphics";

            writer.Finish();

            phase = "capturing PDF metadata";

            // The count includes the cover page.
            var pageCount = document.PageCount;

            phase = "saving PDF document";

            document.Save(outputPath);

            return new SpecimenPdfResult
            {
                FilePath = outputPath,
                PageCount = pageCount,
                ImageCount = imageCount,
                LocalityWasRedacted = localityRedacted
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation is rewrapped with the current phase, e.g.
            // "CalteMex PDF generation failed while saving PDF document: …", and the original
            // exception is kept as InnerException.
            throw new InvalidOperationException(
                $"CalteMex PDF generation failed while {phase}: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Builds the same specimen PDF into a byte array.
    /// </summary>
    /// <param name="record">The already loaded specimen entity.</param>
    /// <param name="options">Optional PDF-generation settings.</param>
    /// <returns>The fully rendered specimen PDF.</returns>
    public byte[] CreatePdfBytes(MuseumSpecimenRecord record, SpecimenPdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Rendering runs on an STA thread. Callers on any other thread hand
        // the work to a fresh STA thread and only marshal the finished byte
        // array back.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return CreatePdfBytesCore(record, options);
        }

        // Both fields are written by the worker thread and read only after completed.Wait returns,
        // so the worker's writes are visible here.
        byte[]? result = null;
        Exception? error = null;
        using var completed = new ManualResetEventSlim(false);
        var worker = new Thread(() =>
        {
            try
            {
                result = CreatePdfBytesCore(record, options);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                completed.Set();
            }
        })
        {
            // A background thread, so it does not keep the process alive at shutdown.
            IsBackground = true,
            Name = "CalteMex Specimen PDF"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        // Blocks the caller until the worker finishes, whether it succeeded or threw.
        completed.Wait();
        if (error is not null)
        {
            // Rethrows the worker's exception with its original stack trace instead of wrapping
            // it.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(error).Throw();
        }

        // Covers a worker that ended without setting either result or error.
        return result ?? throw new InvalidOperationException(
            "CalteMex PDF generation returned no data.");
    }

    /// <summary>
    /// Renders through a uniquely named temporary file because CreatePdf writes only to a path. The
    /// GUID in "N" format (32 hex digits) keeps concurrent calls from sharing a file.
    /// </summary>
    private byte[] CreatePdfBytesCore(MuseumSpecimenRecord record,
        SpecimenPdfOptions? options)
    {
        var temporaryPath = Path.Combine(
            Path.GetTempPath(), "CalteMex", "Pdf", Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // CreatePdf creates the CalteMex\Pdf temp folder if it is missing and takes the
            // rendering lock.
            CreatePdf(record, temporaryPath, options);
            return File.ReadAllBytes(temporaryPath);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // The temporary PDF is ordinary application cache.
                // Cleanup failure must never prevent report delivery.
            }
        }
    }


    #region Report preparation

    /// <summary>
    /// Makes a deep copy by serializing to JSON and deserializing back into a new entity. The
    /// privacy policy edits the intermediate JsonObject and returns whether anything was withheld.
    /// </summary>
    private static MuseumSpecimenRecord CloneForReport(MuseumSpecimenRecord source, bool protectLocality, out bool redacted)
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(source, CloneJsonOptions))?.AsObject()
            ?? throw new InvalidOperationException("CalteMex could not prepare the specimen record for PDF export.");

        // Short-circuits: when protection is off the policy never runs and redacted is false.
        redacted = protectLocality && SensitiveLocalityPrivacyService.ApplyPublicSharingPolicy(node);

        return JsonSerializer.Deserialize<MuseumSpecimenRecord>(node, CloneJsonOptions)
               ?? throw new InvalidOperationException("CalteMex could not create the specimen PDF export copy.");
    }

    /// <summary>
    /// Static, so the lock covers all service instances.
    /// </summary>
    private static readonly object PdfSharpGate = new();

    /// <summary>
    /// Null properties are dropped from the JSON, and property names are matched ignoring case when
    /// the edited node is read back.
    /// </summary>
    private static readonly JsonSerializerOptions CloneJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Builds the document title. With both parts the result is "A-12 — Ammonite"; a single part is
    /// used as is; with neither part the fixed dossier name is returned. Whitespace-only parts
    /// count as missing.
    /// </summary>
    private static string SpecimenTitle(MuseumSpecimenRecord record)
    {
        var inventory = record.RecordIdentity?.InventoryNumber?.Trim() ?? string.Empty;
        var title = record.RecordIdentity?.RecordTitle?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(inventory) && !string.IsNullOrWhiteSpace(title))
        {
            return inventory + " — " + title;
        }

        return string.IsNullOrWhiteSpace(inventory)
            ? (string.IsNullOrWhiteSpace(title) ? "CalteMex specimen dossier" : title)
            : inventory;
    }

    /// <summary>
    /// Collects at most four images from slots 1–4, in slot order. Only assets with an extracted
    /// file whose resolved path exists are kept.
    /// </summary>
    private static IReadOnlyList<(int Slot, ImageAsset Asset, string Path)> ResolveImages(
        MuseumSpecimenRecord record,
        string recordPath)
    {
        var result = new List<(int Slot, ImageAsset Asset, string Path)>();

        var collection = record.SourceAndAssets?.Images;
        if (collection is null) return result;

        // recordPath may name the record's folder or a file inside it. Either way, recordFolder
        // becomes that folder and is the first base for resolving paths; an invalid path leaves it
        // null.
        string? recordFolder = null;
        if (!string.IsNullOrWhiteSpace(recordPath))
        {
            try
            {
                var full = Path.GetFullPath(recordPath);
                recordFolder = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
            }
            catch
            {
            }
        }

        for (var slot = 1; slot <= 4; slot++)
        {
            var asset = collection.GetImage(slot);
            if (asset is null || string.IsNullOrWhiteSpace(asset.ExtractedFile))
            {
                continue;
            }

            // Resolves the stored path against the record folder and the collection's images and
            // data folders. A blank or nonexistent result skips the slot without an error.
            var resolved = PortableFilePathService.Resolve(
                asset.ExtractedFile,
                recordFolder,
                CollectionDataPathProvider.ImagesFolder,
                CollectionDataPathProvider.DataFolder);

            if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
            {
                result.Add((slot, asset, resolved));
            }
        }

        return result;
    }

    /// <summary>
    /// Properties with these names, matched ignoring case, are left out of the generic section
    /// dump. Image-typed properties are excluded separately in Describe.
    /// </summary>
    private static readonly HashSet<string> SkippedPropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LastModification",
        "ImageSelectionLegacyMigrationApplied",
        "PrimaryImage",
        "PrimaryImageSlot",
        "AnnotationSettings",
        "ThumbnailFile",
        "WasLoadedFromLegacySingleImage",
        "DefaultImageMigrationApplied"
    };

    /// <summary>
    /// Identity comparison for the visited set (.NET Framework has no ReferenceEqualityComparer).
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();
        /// <summary>
        /// Compares by object identity, so distinct objects that are equal by value are still
        /// tracked separately; RuntimeHelpers.GetHashCode ignores any overridden GetHashCode.
        /// </summary>
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Flattens one section into label/value rows. maxDepth bounds the recursion, and a fresh
    /// identity set for each call stops cycles within that section.
    /// </summary>
    private static List<(string Label, string Value)> DescribeSection(object? value, int maxDepth)
    {
        var rows = new List<(string, string)>();
        Describe(rows, value, string.Empty, 0, maxDepth, new HashSet<object>(ReferenceEqualityComparer.Instance));
        return rows;
    }

    /// <summary>
    /// Recursive walk: a scalar becomes one row, a collection is enumerated, and any other object
    /// is expanded property by property, with labels joined by " — ", e.g. "Scientific
    /// Classification — Genus". Depth starts at 0, so maxDepth 4 reaches five nested levels.
    /// </summary>
    private static void Describe(
        List<(string Label, string Value)> rows,
        object? value,
        string label,
        int depth,
        int maxDepth,
        HashSet<object> seen)
    {
        if (value is null || depth > maxDepth)
        {
            return;
        }

        var type = value.GetType();

        if (TryText(value, out var scalar))
        {
            if (!string.IsNullOrWhiteSpace(scalar))
            {
                // A top-level scalar has an empty label and is shown as "Value".
                rows.Add((string.IsNullOrWhiteSpace(label) ? "Value" : label, scalar));
            }

            return;
        }

        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            // item also counts null entries, so each label keeps the element's position in the
            // list: for [null, obj], obj is labelled "Item 2".
            var item = 0;
            foreach (var child in enumerable)
            {
                item++;

                if (child is null)
                {
                    continue;
                }

                if (TryText(child, out var childText))
                {
                    if (!string.IsNullOrWhiteSpace(childText))
                    {
                        // Scalar list entries reuse the list's own label, so each entry becomes a
                        // separate row under the same label.
                        rows.Add((label, childText));
                    }
                }
                else
                {
                    Describe(rows, child, string.IsNullOrWhiteSpace(label) ? "Item " + item : label + " — " + item, depth + 1, maxDepth, seen);
                }
            }

            return;
        }

        // Only reference objects that get past the scalar and collection checks are tracked. An
        // object already expanded in this section is skipped, which also ends cycles.
        if (!type.IsValueType && !seen.Add(value))
        {
            return;
        }

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Skips write-only properties, indexers, [JsonIgnore] properties, the named skips and
            // image-typed properties; images get their own pages.
            if (!property.CanRead || property.GetIndexParameters().Length != 0 ||
                property.GetCustomAttribute<JsonIgnoreAttribute>() is not null ||
                SkippedPropertyNames.Contains(property.Name) ||
                property.PropertyType == typeof(ImageAssetCollection) ||
                property.PropertyType == typeof(ImageAsset))
            {
                continue;
            }

            object? child;
            // A getter that throws drops only that property.
            try { child = property.GetValue(value); }
            catch { continue; }

            if (child is null) continue;

            var humanName = HumanizePropertyName(property.Name);
            var childLabel = string.IsNullOrWhiteSpace(label) ? humanName : label + " — " + humanName;
            Describe(rows, child, childLabel, depth + 1, maxDepth, seen);
        }
    }

    /// <summary>
    /// Decides whether a value prints as one line of text, checking in this order: known scalar
    /// types, a non-blank string Label property, numeric primitives and decimal in the current
    /// culture, then a ToString result that differs from the type's name. Returns false for plain
    /// objects, which Describe then expands.
    /// </summary>
    private static bool TryText(object value, out string text)
    {
        text = null!;
        switch (value)
        {
            case string stringValue:
                text = stringValue.Trim();
                return true;
            case bool boolValue:
                text = boolValue ? "Yes" : "No";
                return true;
            case DateTime dateValue:
                // Dates print without a time, e.g. 2021-03-07.
                text = dateValue.ToString("yyyy-MM-dd");
                return true;
            case DateTimeOffset dateOffsetValue:
                text = dateOffsetValue.ToString("yyyy-MM-dd");
                return true;
            case Guid guidValue:
                text = guidValue.ToString();
                return true;
            case Enum enumValue:
                // Enum names are split like property names: a member named FieldCollected prints
                // as "Field Collected".
                text = HumanizePropertyName(enumValue.ToString());
                return true;
        }

        var labelProperty = value.GetType().GetProperty("Label", BindingFlags.Public | BindingFlags.Instance);
        if (labelProperty?.PropertyType == typeof(string) && labelProperty.GetValue(value) is string labelText &&
            !string.IsNullOrWhiteSpace(labelText))
        {
            text = labelText.Trim();
            return true;
        }

        var valueType = Nullable.GetUnderlyingType(value.GetType()) ?? value.GetType();
        if (valueType.IsPrimitive || valueType == typeof(decimal))
        {
            text = Convert.ToString(value, CultureInfo.CurrentCulture)!;
            return true;
        }

        // A type without its own ToString returns its type name. That result is rejected here, so
        // the object is expanded instead.
        var compactText = value.ToString() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(compactText) && compactText != value.GetType().FullName &&
            compactText != value.GetType().Name)
        {
            text = compactText.Trim();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the identification shown on the cover, in this order: "Genus species", either part
    /// alone, the free-text identification, then the first non-blank of family, order, class and
    /// phylum. Returns empty if none is set.
    /// </summary>
    private static string SpecimenSubject(MuseumSpecimenRecord record)
    {
        var taxonomy = record.TaxonomyAndIdentification?.ScientificClassification;
        var genus = taxonomy?.Genus?.Trim() ?? string.Empty;
        var species = taxonomy?.Species?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species)) return genus + " " + species;
        if (!string.IsNullOrWhiteSpace(species)) return species;
        if (!string.IsNullOrWhiteSpace(genus)) return genus;

        var freeText = record.TaxonomyAndIdentification?.TaxonomicIdentification?.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(freeText)) return freeText;

        if (taxonomy is not null)
        {
            foreach (var candidate in new[] { taxonomy.Family, taxonomy.Order, taxonomy.Class, taxonomy.Phylum })
            {
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Joins locality, region, province/state and country, dropping blanks and repeats that differ
    /// only in case: "Alpha", null, "alpha", "Beta" gives "Alpha, Beta".
    /// </summary>
    private static string SpecimenLocality(Provenance? provenance)
    {
        if (provenance is null) return string.Empty;

        var parts = new[]
        {
            ValueText(provenance.Locality),
            ValueText(provenance.Region),
            ValueText(provenance.ProvinceState),
            ValueText(provenance.Country)
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Distinct(StringComparer.OrdinalIgnoreCase);

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Reads a public property by name, ignoring case, and renders its value as text.
    /// </summary>
    private static string StringProperty(object? source, string propertyName)
    {
        if (source is null)
        {
            return string.Empty;
        }

        // Looks the property up by name ignoring case; a missing property gives an empty string.
        var property = source
            .GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase));

        if (property is null)
        {
            return string.Empty;
        }

        try
        {
            return ValueText(property.GetValue(source));
        }
        catch
        {
            // A descriptive property that cannot be displayed in this context
            // should never stop the PDF from being generated.
            return string.Empty;
        }
    }

    /// <summary>
    /// Gives a short summary of a value: its text if it is a scalar, otherwise the distinct
    /// non-blank values of the first three rows of a depth-2 walk, joined by "; ".
    /// </summary>
    private static string CompactText(object? source)
    {
        if (source is null) return string.Empty;
        if (TryText(source, out var scalar)) return scalar ?? string.Empty;

        var rows = DescribeSection(source, 2);
        return string.Join("; ", rows.Take(3).Select(r => r.Value).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct());
    }

    /// <summary>
    /// Gives a single value: the scalar text, otherwise the first row of a depth-2 walk, otherwise
    /// empty.
    /// </summary>
    private static string ValueText(object? value)
    {
        if (value is null) return string.Empty;
        if (TryText(value, out var scalar)) return scalar ?? string.Empty;
        return DescribeSection(value, 2).Select(r => r.Value).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Turns identifiers into labels. Underscores become spaces, a space goes before an uppercase
    /// letter that follows a lowercase letter or a digit, and the first letter is capitalized:
    /// "InventoryNumber" → "Inventory Number", "field_notes" → "Field notes", "GPSPoint" stays
    /// "GPSPoint". Already spaced labels come back unchanged, so applying it twice in DrawKeyValue
    /// is harmless.
    /// </summary>
    private static string HumanizePropertyName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        var builder = new List<char>(name.Length + 8);
        for (var index = 0; index < name.Length; index++)
        {
            var current = name[index];
            if (current == '_')
            {
                builder.Add(' ');
                continue;
            }
            if (index > 0 && char.IsUpper(current) && (char.IsLower(name[index - 1]) || char.IsDigit(name[index - 1])))
            {
                builder.Add(' ');
            }
            builder.Add(current);
        }

        var result = new string(builder.ToArray()).Trim();
        return result.Length == 0 ? result : char.ToUpperInvariant(result[0]) + result.Substring(1);
    }

    private static string Clean(string? value) => (value ?? string.Empty).Trim();

    #endregion


    #region Rendering

    /// <summary>
    /// Stateful page writer. _page and _gfx are the open page and its graphics, _y is the vertical
    /// cursor in points from the top of the page, and _pageNumber counts pages for the footer. Each
    /// draw helper advances _y and calls EnsureSpace to break pages.
    /// </summary>
    private sealed class SpecimenPdfRenderer
    {
        private readonly PdfDocument _document;
        private readonly MuseumSpecimenRecord _record;
        private readonly bool _redacted;
        private PdfPage _page = null!;
        private XGraphics _gfx = null!;
        private double _y;
        private int _pageNumber;

        /// <summary>
        /// These fonts are named "Segoe UI" and must be found by the global font resolver set in
        /// CreatePdfCore.
        /// </summary>
        private readonly XFont _titleFont = new("Segoe UI", 22, XFontStyleEx.Bold);
        private readonly XFont _subtitleFont = new("Segoe UI", 11, XFontStyleEx.Regular);
        private readonly XFont _sectionFont = new("Segoe UI", 13, XFontStyleEx.Bold);
        private readonly XFont _labelFont = new("Segoe UI", 8.5, XFontStyleEx.Bold);
        private readonly XFont _bodyFont = new("Segoe UI", 8.8, XFontStyleEx.Regular);
        private readonly XFont _smallFont = new("Segoe UI", 7.5, XFontStyleEx.Regular);

        public SpecimenPdfRenderer(PdfDocument document, MuseumSpecimenRecord record, bool redacted)
        {
            _document = document;
            _record = record;
            _redacted = redacted;
        }

        public void RenderCover()
        {
            // The cover has no running header. Its footer is drawn later, when RenderSections
            // calls NewPage.
            StartPage(false);

            var inventory = Clean(_record.RecordIdentity?.InventoryNumber);
            var title = Clean(_record.RecordIdentity?.RecordTitle);
            var designation = Clean(_record.RecordIdentity?.Designation);

            _gfx.DrawString("CalteMex", new XFont("Segoe UI", 14, XFontStyleEx.Bold), XBrushes.Black, new XRect(Margin, 50, ContentWidth, 24), XStringFormats.TopLeft);

            _gfx.DrawString("SPECIMEN DOSSIER", new XFont("Segoe UI", 9, XFontStyleEx.Regular), XBrushes.DimGray, new XRect(Margin, 78, ContentWidth, 18), XStringFormats.TopLeft);

            // The cover uses fixed y positions: the brand at 50, the label at 78 and the title
            // from 132.
            _y = 132;
            DrawParagraph(!string.IsNullOrWhiteSpace(title) ? title : (!string.IsNullOrWhiteSpace(designation) ? designation : "Specimen record"), _titleFont, ContentWidth, 1.2);

            if (!string.IsNullOrWhiteSpace(inventory))
            {
                _y += 7;
                DrawParagraph(inventory, new XFont("Segoe UI", 14, XFontStyleEx.Bold), ContentWidth, 1.15);
            }

            _y += 24;

            var subject = SpecimenSubject(_record);
            if (!string.IsNullOrWhiteSpace(subject)) DrawKeyValue("Identification", subject);

            // Age and formation are read through the generic text helpers, so any shape of those
            // objects yields some text or nothing.
            var age = CompactText(_record.GeologyAndContext?.GeologicalAge);
            if (!string.IsNullOrWhiteSpace(age)) DrawKeyValue("Geological age", age);

            var formation = StringProperty(_record.GeologyAndContext?.Lithostratigraphy, "Formation");
            if (!string.IsNullOrWhiteSpace(formation)) DrawKeyValue("Formation", formation);

            var locality = SpecimenLocality(_record.Provenance);
            if (!string.IsNullOrWhiteSpace(locality)) DrawKeyValue("Locality", locality);

            // QR scan code identifying the specimen.
            var identity = _record.RecordIdentity?.UniqueId;
            if (identity is { } specimenId && specimenId != Guid.Empty)
            {
                var scanCode = LocationScanCodeService.ForSpecimen(specimenId);
                // The QR bitmap is encoded to PNG in memory and the stream is rewound to 0 so that
                // XImage can load it.
                using var scanBitmap = LabelImageFactory.CreateQrBitmap(scanCode, 6);
                using var pngStream = new MemoryStream();
                scanBitmap.Save(pngStream, ImageFormat.Png);
                pngStream.Position = 0;
                using var scanImage = XImage.FromStream(pngStream);
                var qrX = Margin;
                // The QR code sits at least 500 pt down, or 28 pt below the cover text if that
                // runs lower. It is drawn 115 pt square, with the code text 7 pt beneath.
                var qrTop = Math.Max(_y + 28, 500);
                _gfx.DrawImage(scanImage, qrX, qrTop, 115, 115);
                _gfx.DrawString(scanCode, _smallFont, XBrushes.Black, new XRect(qrX, qrTop + 115 + 7, 280, 18), XStringFormats.TopLeft);
            }

            if (_redacted)
            {
                // The notice box is at a fixed y of 690–742, above the footer area.
                _gfx.DrawRectangle(XPens.Gray, Margin, 690, ContentWidth, 52);
                _gfx.DrawString("PUBLIC-SAFE COPY", _labelFont, XBrushes.Black, new XRect(Margin + 10, 700, ContentWidth - 20, 16), XStringFormats.TopLeft);
                _gfx.DrawString("Sensitive exact-locality information has been withheld by CalteMex privacy settings.", _smallFont, XBrushes.DimGray, new XRect(Margin + 10, 718, ContentWidth - 20, 20), XStringFormats.TopLeft);
            }
        }

        public void RenderSections(bool includeEmptySections)
        {
            // Starts the first data page, which closes the cover and draws its footer.
            NewPage();

            var sections = new (string Title, object? Value)[]
            {
                ("Record identity", _record.RecordIdentity),
                ("Source & catalogue assets", _record.SourceAndAssets),
                ("Taxonomy & identification", _record.TaxonomyAndIdentification),
                ("Physical description", _record.PhysicalDescription),
                ("Rock / mineral properties", _record.RockMineralProperties),
                ("Secondary fossils", _record.SecondaryFossils),
                ("Taphonomy & paleoecology", _record.TaphonomyAndPaleoecology),
                ("Geology & context", _record.GeologyAndContext),
                ("Provenance", _record.Provenance),
                ("Collection location", _record.LocationTracking),
                ("Specimen relationships / structure", _record.SpecimenStructure),
                ("Type specimen information", _record.TypeSpecimenInformation),
                ("Verbatim / original label", _record.VerbatimOriginalLabelInformation),
                ("References", _record.Reference),
                ("Conservation & storage", _record.ConservationAndStorage),
                ("Preparation", _record.Preparation),
                ("Administration & value", _record.AdministrationAndValue),
                ("Field collecting session", _record.FieldCollectingSession),
                ("Site visits", _record.SiteVisits),
                ("Public exhibit information", _record.PublicExhibit)
            };

            foreach (var (title, value) in sections)
            {
                // Each section is walked to depth 4. Empty sections are skipped unless
                // includeEmptySections is set, in which case they show a placeholder line.
                var rows = DescribeSection(value, 4);
                if (rows.Count == 0 && !includeEmptySections) continue;

                // Requires 54 pt, more than the title bar's 32-pt advance, so a title that fits
                // also leaves room for a first row of 18 + 2 pt.
                EnsureSpace(54);
                DrawSectionTitle(title);

                if (rows.Count == 0)
                {
                    DrawParagraph("No information recorded.", _bodyFont, ContentWidth);
                    _y += 4;
                    continue;
                }

                foreach (var row in rows)
                {
                    DrawKeyValue(row.Label, row.Value);
                }

                _y += 7;
            }
        }

        public int RenderImages(IReadOnlyList<(int Slot, ImageAsset Asset, string Path)> images)
        {
            var rendered = 0;
            foreach (var item in images)
            {
                try
                {
                    // The image is loaded before NewPage, so an unreadable file throws before a
                    // page is added and leaves no blank page.
                    using var image = XImage.FromFile(item.Path);
                    NewPage();
                    DrawSectionTitle($"Specimen image {item.Slot}" + (item.Asset.IsDefault ? " — default" : string.Empty));

                    _y += 5;
                    var availableWidth = ContentWidth;
                    // The height left after the title, minus 50 pt for the file-name caption.
                    var availableHeight = PageBottom - _y - 50;
                    // Fits the image to the space: at 1200 × 900 pt with about 511 × 652 pt free,
                    // the ratio is min(0.426, 0.724) = 0.426, giving about 511 × 383 pt.
                    var ratio = Math.Min(availableWidth / image.PointWidth, availableHeight / image.PointHeight);
                    // Capped at 1, so small images are never enlarged.
                    ratio = Math.Min(1, ratio);

                    var width = image.PointWidth * ratio;
                    var height = image.PointHeight * ratio;
                    // Centres the image horizontally within the content width.
                    var x = Margin + ((ContentWidth - width) / 2);

                    _gfx.DrawImage(image, x, _y, width, height);
                    _y += height + 10;

                    DrawParagraph(Path.GetFileName(item.Path), _smallFont, ContentWidth);
                    rendered++;
                }
                catch
                {
                    // A single damaged image must not make the dossier unavailable.
                    // The next available image is rendered normally.
                }
            }

            return rendered;
        }

        public void Finish()
        {
            // Draws the last page's footer, then releases the graphics of that page.
            FinishPage();
            _gfx?.Dispose();
            _gfx = null!;
        }

        private void StartPage(bool repeatHeader = true)
        {
            // Releases the previous page's graphics before opening the next one; NewPage draws
            // that page's footer first through FinishPage.
            _gfx?.Dispose();
            _page = _document.AddPage();
            // A4 is about 595 × 842 pt, which gives a ContentWidth of about 511 pt and a
            // PageBottom of about 799 pt.
            _page.Size = PdfSharp.PageSize.A4;
            _gfx = XGraphics.FromPdfPage(_page);
            _pageNumber++;
            _y = Margin;

            if (repeatHeader)
            {
                var inventory = Clean(_record.RecordIdentity?.InventoryNumber);
                _gfx.DrawString("CalteMex specimen dossier", _smallFont, XBrushes.DimGray, new XRect(Margin, 24, ContentWidth / 2, 14), XStringFormats.TopLeft);
                _gfx.DrawString(inventory, _smallFont, XBrushes.DimGray, new XRect(Margin + (ContentWidth / 2), 24, ContentWidth / 2, 14), XStringFormats.TopRight);
                _gfx.DrawLine(XPens.LightGray, Margin, Margin, Margin + ContentWidth, Margin);
                // The header puts the title on the left and the inventory number on the right at y
                // 24, with a rule at y 42; content then starts at 60.
                _y = 60;
            }
        }

        private void DrawSectionTitle(string title)
        {
            EnsureSpace(34);
            // Draws a gray bar of height FooterHeight (25 pt) behind the title; the cursor then
            // moves down 32 pt.
            _gfx.DrawRectangle(XBrushes.Gainsboro, Margin, _y, ContentWidth, FooterHeight);
            _gfx.DrawString(title, _sectionFont, XBrushes.Black, new XRect(Margin + 7, _y + 4, ContentWidth - 14, 18), XStringFormats.TopLeft);
            _y += 32;
        }

        private void DrawKeyValue(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            // Values wrap within the column to the right of the label: ContentWidth − 155 − 10 ≈
            // 346 pt on A4.
            var valueLines = WrapText(value, _bodyFont, ContentWidth - LabelColumnWidth - 10);
            // Allows 12 pt per value line plus 5, with a minimum of 18: one line gives 18, three
            // lines give 41.
            var rowHeight = Math.Max(18, (valueLines.Count * 12) + 5);
            // The whole row moves to a new page if it does not fit, so a row is never split.
            EnsureSpace(rowHeight + 2);

            _gfx.DrawString(HumanizePropertyName(label), _labelFont, XBrushes.Black, new XRect(Margin, _y + 2, LabelColumnWidth - 8, rowHeight), XStringFormats.TopLeft);

            var valueY = _y + 2;
            foreach (var line in valueLines)
            {
                _gfx.DrawString(line, _bodyFont, XBrushes.Black, new XRect(Margin + LabelColumnWidth, valueY, ContentWidth - LabelColumnWidth, 13), XStringFormats.TopLeft);
                valueY += 12;
            }

            _gfx.DrawLine(XPens.LightGray, Margin, _y + rowHeight, Margin + ContentWidth, _y + rowHeight);
            _y += rowHeight + 2;
        }

        private void DrawParagraph(string text, XFont font, double width, double lineScale = 1)
        {
            foreach (var line in WrapText(text, font, width))
            {
                // Space is checked line by line, so a long paragraph can continue on the next
                // page.
                var lineHeight = (font.Size * 1.35) * lineScale;
                EnsureSpace(lineHeight + 1);
                _gfx.DrawString(line, font, XBrushes.Black, new XRect(Margin, _y, width, lineHeight), XStringFormats.TopLeft);
                _y += lineHeight;
            }
        }

        /// <summary>
        /// Greedy word wrap measured with the current page graphics, so a page must be open.
        /// Explicit newlines start new lines, runs of spaces collapse, a blank paragraph gives an
        /// empty line, and a word wider than the width stays whole on its own line.
        /// </summary>
        private List<string> WrapText(string text, XFont font, double width)
        {
            var result = new List<string>();
            var normalized = (text ?? string.Empty).Replace("\r", string.Empty);

            foreach (var paragraph in normalized.Split('\n'))
            {
                var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    result.Add(string.Empty);
                    continue;
                }

                var line = words[0];
                for (var wordIndex = 1; wordIndex < words.Length; wordIndex++)
                {
                    var candidate = line + " " + words[wordIndex];
                    if (_gfx.MeasureString(candidate, font).Width <= width)
                    {
                        line = candidate;
                        continue;
                    }

                    result.Add(line);
                    line = words[wordIndex];
                }

                result.Add(line);
            }

            return result.Count == 0 ? new List<string> { string.Empty } : result;
        }

        /// <summary>
        /// Opens a page if none is open, then breaks to a new page when the requested height would
        /// pass PageBottom. At _y 790, a request of 20 pt needs 810 &gt; 799, so a new page begins
        /// with _y at 60.
        /// </summary>
        private void EnsureSpace(double requiredHeight)
        {
            if (_page is null || _gfx is null)
            {
                StartPage(true);
            }

            if (_y + requiredHeight <= PageBottom) return;

            NewPage();
        }

        private void NewPage()
        {
            FinishPage();
            StartPage(true);
        }

        private void FinishPage()
        {
            // Does nothing when no page is open, so it is harmless after Finish.
            if (_gfx is null || _page is null) return;

            // The footer sits 25 pt above the bottom of the page, with a rule 5 pt above it. The
            // left 70% holds the generation time in local time and the right 30% the page number.
            var footerY = _page.Height.Point - FooterHeight;
            _gfx.DrawLine(XPens.LightGray, Margin, footerY - 5, Margin + ContentWidth, footerY - 5);
            _gfx.DrawString($"Generated by CalteMex • {DateTime.Now:yyyy-MM-dd HH:mm}", _smallFont, XBrushes.DimGray, new XRect(Margin, footerY, ContentWidth * .7, 14), XStringFormats.TopLeft);
            _gfx.DrawString($"Page {_pageNumber}", _smallFont, XBrushes.DimGray, new XRect(Margin + (ContentWidth * .7), footerY, (ContentWidth * .3), 14), XStringFormats.TopRight);
        }

        /// <summary>
        /// Both properties depend on _page, so they are valid only once a page has been started.
        /// </summary>
        private double ContentWidth => _page.Width.Point - (2 * Margin);

        private double PageBottom => _page.Height.Point - FooterHeight - 18;
    }

    #endregion
}

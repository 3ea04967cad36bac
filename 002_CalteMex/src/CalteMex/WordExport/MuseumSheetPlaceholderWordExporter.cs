/*
 * Fills a Word template from one JSON record by replacing `{{token}}` placeholders with text and
 * turning paragraphs that hold only an `{{IMAGE:path|key=value}}` placeholder into embedded
 * pictures. The JSON is parsed once and the template bytes are copied into a `MemoryStream`. The
 * package is opened there and edited in order: body paragraphs, then header parts, then footer
 * parts. One `ExportContext` carries the JSON root, options, the running `PlaceholderExportResult`
 * and the drawing ID counter through every step. The edited package is flushed to bytes only after
 * it is closed, and then written to the output path. Each stage wraps its failure in an
 * `IOException` whose message names the file involved.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using PhoneScanner;

namespace CalteMex.WordExport;

/// <summary>
/// Fills a Word template containing explicit JSON placeholders.
/// </summary>
public static class MuseumSheetPlaceholderWordExporter
{
    /// <summary>
    /// Matches any `{{ token }}`. The token group is lazy and excludes braces, and the `\s*` around
    /// it keeps outer spaces out of the group, so `{{  a.b  }}` yields the token `a.b`.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\{\{\s*(?<token>[^{}]+?)\s*\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored to the whole paragraph text, so it only succeeds when the `IMAGE` placeholder
    /// stands alone, apart from surrounding whitespace. For `{{IMAGE: photo | width=3|height=2}}`,
    /// the path group holds `photo` and the options group holds `| width=3|height=2`. Matching is
    /// case-insensitive.
    /// </summary>
    private static readonly Regex ImagePlaceholderRegex = new(@"^\s*\{\{\s*IMAGE\s*:\s*(?<path>[^|{}]+?)\s*(?<options>(?:\|[^{}]+)*)\s*\}\}\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fills an external .docx template with {{JSON.PATH}} placeholders from a specimen JSON file.
    /// The template is copied once, one fixed JSON snapshot is used throughout the document,
    /// and images are embedded immediately with unique OpenXML drawing IDs.
    /// </summary>
    public static PlaceholderExportResult FillPlaceholdersFromJson(
        string jsonPath,
        string templateDocxPath,
        string outputDocxPath,
        PlaceholderExportOptions? options = null)
    {
        // Empty or whitespace-only paths are rejected with `ArgumentNullException`, not only null
        // ones.
        if (string.IsNullOrWhiteSpace(jsonPath)) throw new ArgumentNullException(nameof(jsonPath));
        if (string.IsNullOrWhiteSpace(templateDocxPath)) throw new ArgumentNullException(nameof(templateDocxPath));
        if (string.IsNullOrWhiteSpace(outputDocxPath)) throw new ArgumentNullException(nameof(outputDocxPath));
        if (!File.Exists(jsonPath)) throw new FileNotFoundException("JSON file not found.", jsonPath);
        if (!File.Exists(templateDocxPath)) throw new FileNotFoundException("Template .docx not found.", templateDocxPath);

        options ??= new PlaceholderExportOptions();
        // `GetDirectoryName` yields an empty string for a bare file name, so a directory is
        // created only when the output path names one.
        var outputDirectory = Path.GetDirectoryName(outputDocxPath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
            Directory.CreateDirectory(outputDirectory);

        JsonDocument jsonDocument;
        try
        {
            // The read uses the retry count and delay from the options, and any failure is
            // rethrown as `IOException` with the original as its inner exception.
            jsonDocument = ResilientFile.ReadJsonDocument(
                jsonPath,
                options.FileAccessRetryCount,
                options.FileAccessRetryDelayMilliseconds);
        }
        catch (Exception ex)
        {
            throw new IOException(
                $"Unable to retrieve the specimen data from the JSON file: '{jsonPath}'. " +
                "Ensure that the record has finished saving and that no writer keeps the file open with FileShare.None.",
                ex);
        }

        // Disposal is deferred to method exit because `root` and the `ExportContext` read from
        // this document until the result is returned.
        using var ownedJsonDocument = jsonDocument;
        var root = jsonDocument.RootElement;

        byte[] templateBuffer;
        try
        {
            templateBuffer = ResilientFile.ReadFileBytes(
                templateDocxPath,
                options.FileAccessRetryCount,
                options.FileAccessRetryDelayMilliseconds,
                "Word template");
        }
        catch (Exception ex)
        {
            throw new IOException(
                $"Unable to read the Word template: '{templateDocxPath}'.",
                ex);
        }

        byte[] outputBytes;
        PlaceholderExportResult result;

        // Initial capacity is the larger of template plus 1 MiB or twice the template. For
        // example, a 300 KB template gets about 1.3 MB and a 2 MB template gets 4 MB. The stream
        // stays expandable if embedded images need more.
        using var memory = new MemoryStream(Math.Max(templateBuffer.Length + 1024 * 1024, templateBuffer.Length * 2));
        memory.Write(templateBuffer, 0, templateBuffer.Length);
        // The copy left the position at the end, so it is rewound before the package is opened.
        memory.Position = 0;

        try
        {
            // The package is opened for editing. Its changes reach `memory` when this `using`
            // block ends, which is why `ToArray` is called only after it.
            using (var doc = WordprocessingDocument.Open(memory, true))
            {
                var main = doc.MainDocumentPart ?? throw new InvalidOperationException("The template has no MainDocumentPart.");
                var context = new ExportContext(
                    main,
                    root,
                    jsonPath,
                    options,
                    ImageDrawingBuilder.GetNextDrawingId(main));

                // Body, headers and footers are filled in one OpenXML document.
                // No second cloned document is needed because the template was copied once above.
                ProcessParagraphContainer(context);
                // Headers and footers share the same context, so drawing IDs keep counting upward
                // and their replacements and missing items add to the same result.
                ProcessHeaders(context);
                ProcessFooters(context);

                main.Document.Save();
                result = context.Result;
            }

            outputBytes = memory.ToArray();
        }
        catch (Exception ex)
        {
            throw new IOException(
                $"Unable to build the placeholder Word document in memory. " +
                $"Template: '{templateDocxPath}'. JSON: '{jsonPath}'.",
                ex);
        }

        // The Word file is not opened or reparsed after all replacements.
        try
        {
            // The retry settings apply to the write as well. A failure here is reported separately
            // because the document was already built in memory.
            ResilientFile.WriteAllBytesAtomic(
                outputDocxPath,
                outputBytes,
                options.FileAccessRetryCount,
                options.FileAccessRetryDelayMilliseconds);
        }
        catch (Exception ex)
        {
            throw new IOException(
                $"The placeholder document was generated, but it could not be written to: '{outputDocxPath}'. " +
                "Close a previous export in Word if it uses the same path.",
                ex);
        }

        return result;
    }

    private static void ProcessParagraphContainer(ExportContext context)
    {
        // The paragraph sequence is copied into a list first, because image replacement rewrites
        // paragraph children during the loop. `Descendants` also reaches paragraphs inside tables.
        ProcessParagraphs(
            context,
            context.MainPart,
            context.MainPart.Document.Descendants<Paragraph>().ToList());
    }

    private static void ProcessHeaders(ExportContext context)
    {
        // Header parts without a `Header` element are skipped, and each processed header is saved
        // on its own part.
        foreach (var header in context.MainPart.HeaderParts)
        {
            if (header.Header is null)
                continue;

            ProcessParagraphs(
                context,
                header,
                header.Header.Descendants<Paragraph>().ToList());

            header.Header.Save();
        }
    }

    private static void ProcessFooters(ExportContext context)
    {
        foreach (var footer in context.MainPart.FooterParts)
        {
            if (footer.Footer is null)
                continue;

            ProcessParagraphs(
                context,
                footer,
                footer.Footer.Descendants<Paragraph>().ToList());

            footer.Footer.Save();
        }
    }

    private static void ProcessParagraphs(
        ExportContext context,
        OpenXmlPart sourcePart,
        IReadOnlyList<Paragraph> paragraphs)
    {
        foreach (var paragraph in paragraphs)
        {
            var original = GetParagraphText(paragraph);
            // Text is joined across all runs before the check, so a placeholder split over several
            // runs by Word editing is still found.
            if (string.IsNullOrWhiteSpace(original) || !original.Contains("{{", StringComparison.Ordinal))
                continue;

            // The stand-alone image form is tried first. A paragraph that mixes an `IMAGE` token
            // with other text falls through to text handling, where it is reported as invalid.
            var imageMatch = ImagePlaceholderRegex.Match(original);
            if (imageMatch.Success)
            {
                ReplaceParagraphWithImage(context, sourcePart, paragraph, imageMatch);
                continue;
            }

            ReplaceTextPlaceholders(context, paragraph, original);
        }
    }

    private static void ReplaceTextPlaceholders(ExportContext context, Paragraph paragraph, string original)
    {
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0)
            return;

        // `IMAGE` tokens are left untouched here. Matches are applied from the last index to the
        // first, so earlier offsets stay valid when a replacement changes length. For example, in
        // `{{a}} {{b}}`, `b` at index 6 is replaced before `a` at index 0.
        var matches = PlaceholderRegex
            .Matches(original)
            .Cast<Match>()
            .Where(match => !match.Groups["token"].Value.TrimStart().StartsWith("IMAGE:", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(match => match.Index)
            .ToList();

        foreach (var match in matches)
        {
            var token = match.Groups["token"].Value.Trim();
            // On an unresolved token, the path is recorded as missing. With
            // `KeepUnresolvedTextPlaceholders` set, the placeholder stays as is and is not
            // counted. Otherwise `MissingTextValue`, empty by default, is put in its place and is
            // counted as replaced.
            if (!TryResolveValue(context, token, out var replacement))
            {
                context.Result.AddMissingJsonPath(token);
                if (context.Options.KeepUnresolvedTextPlaceholders)
                    continue;

                replacement = context.Options.MissingTextValue;
            }

            ReplaceRange(texts, match.Index, match.Length, replacement);
            context.Result.TextPlaceholdersReplaced++;
        }

        // An image placeholder must stand alone in its paragraph; mixed ones are reported.
        foreach (Match match in PlaceholderRegex.Matches(original))
        {
            var token = match.Groups["token"].Value.Trim();
            if (token.StartsWith("IMAGE:", StringComparison.OrdinalIgnoreCase))
            {
                // The whole paragraph text is recorded. The set keeps it once even if the
                // paragraph holds several `IMAGE` tokens.
                context.Result.AddInvalidImagePlaceholder(original);
            }
        }
    }

    private static bool TryResolveValue(ExportContext context, string token, out string value)
    {
        // Host-supplied values are checked first and case-insensitively, so they take precedence
        // over the built-in names and over JSON paths with the same name.
        if (context.Options.AdditionalValues.TryGetValue(token, out var configuredValue))
        {
            value = TextNormalizer.CollapseWhitespace(configuredValue);
            return true;
        }

        // Built-in names are compared upper-cased. Several spellings of one field lead to the same
        // lookup.
        switch (token.Trim().ToUpperInvariant())
        {
            case "EXPORT_DATE":
                // Each call reads the local clock separately and formats it with the invariant
                // culture, so the digits and separators do not depend on the machine culture.
                value = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;
            case "EXPORT_DATETIME":
                value = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                return true;
            case "JSON_FILE_NAME":
                // Only the file name of the JSON record is inserted, without its directory.
                value = Path.GetFileName(context.JsonPath);
                return true;

            case "INVENTORY_NUMBER_ONLY":
            case "RECORD_IDENTITY.INVENTORY_NUMBER_ONLY":
                return TryResolveInventoryNumberOnly(context, out value);

            case "SCIENTIFICCLASSIFICATION.ADDITIONALRANKS":
            case "SCIENTIFIC_CLASSIFICATION.ADDITIONAL_RANKS":
            case "TAXONOMY_AND_IDENTIFICATION.SCIENTIFIC_CLASSIFICATION.ADDITIONAL_RANKS":
                // A null rank is passed for the additional-ranks aliases, and a named rank for the
                // others.
                return JsonFieldReader.TryGetAssignedTaxonByRank(context.Root, null, out value);
            case "SCIENTIFIC_CLASSIFICATION.SUPERFAMILY":
            case "SCIENTIFICCLASSIFICATION.SUPERFAMILY":
                return JsonFieldReader.TryGetAssignedTaxonByRank(context.Root, "superfamily", out value);
            case "SCIENTIFICCLASSIFICATION.SUBFAMILY":
            case "SCIENTIFIC_CLASSIFICATION.SUBFAMILY":
                return JsonFieldReader.TryGetAssignedTaxonByRank(context.Root, "subfamily", out value);
            case "SCIENTIFICCLASSIFICATION.CLADES":
            case "SCIENTIFIC_CLASSIFICATION.CLADES":
                return JsonFieldReader.TryGetAssignedTaxonByRank(context.Root, "clade", out value);
            case "SCIENTIFICCLASSIFICATION.FULLLINEAGE":
            case "SCIENTIFIC_CLASSIFICATION.FULL_LINEAGE":
            case "TAXONOMY_AND_IDENTIFICATION.SCIENTIFIC_CLASSIFICATION.FULL_LINEAGE":
                return JsonFieldReader.TryBuildTaxonomyPath(context.Root, out value);

            default:
                // Any other token is handed as written to the JSON path lookup. On failure, the
                // out value is set to empty and false lets the caller apply the missing-value
                // rules.
                if (!JsonFieldReader.TryGetElementByPath(context.Root, token, out var element))
                {
                    value = string.Empty;
                    return false;
                }

                value = JsonFieldReader.ElementToText(element);
                return true;
        }
    }

    private static bool TryResolveInventoryNumberOnly(ExportContext context, out string value)
    {
        return JsonFieldReader.TryGetInventoryNumber(context.Root, out value);
    }

    private static void ReplaceParagraphWithImage(ExportContext context, OpenXmlPart sourcePart, Paragraph paragraph, Match match)
    {
        // The path in an `IMAGE` placeholder goes through the same resolution as a text token.
        // That yields an image reference, which is then resolved against the JSON file location.
        var relativePath = match.Groups["path"].Value.Trim();
        var imageOptions = ParseImageOptions(match.Groups["options"].Value);

        if (!TryResolveValue(context, relativePath, out var imageReference) ||
            string.IsNullOrWhiteSpace(imageReference))
        {
            context.Result.AddMissingJsonPath(relativePath);
            // When the reference cannot be resolved, the whole paragraph becomes
            // `MissingImageText`. With the empty default, only the paragraph properties remain.
            ReplaceParagraphText(paragraph, context.Options.MissingImageText);
            return;
        }

        if (!ResilientFile.TryResolvePath(context.JsonPath, imageReference, out var imagePath))
        {
            context.Result.AddMissingImage(imagePath);
            ReplaceParagraphText(paragraph, context.Options.MissingImageText);
            return;
        }

        // Width is the `width` option or the default, capped by the maximum. For example,
        // `width=9` gives 7 and no option gives 6. Height is capped only when a maximum is set,
        // and a missing height then takes that maximum. For example, `height=10` and no height
        // both give 8.5.
        var requestedWidth = GetPositiveDoubleOption(imageOptions, "width");
        var requestedHeight = GetPositiveDoubleOption(imageOptions, "height");
        var width = requestedWidth ?? context.Options.DefaultImageWidthInches;
        width = Math.Min(width, context.Options.MaximumImageWidthInches);

        double? height = requestedHeight;
        if (context.Options.MaximumImageHeightInches.HasValue)
            height = Math.Min(height ?? context.Options.MaximumImageHeightInches.Value, context.Options.MaximumImageHeightInches.Value);

        try
        {
            // The ID is taken before the drawing is built. If building throws, that ID is skipped
            // rather than reused, so later IDs stay unique.
            var drawingId = context.NextDrawingId();
            var drawing = ImageDrawingBuilder.CreateImageDrawing(
                sourcePart,
                imagePath,
                width,
                height,
                drawingId,
                context.Options.FileAccessRetryCount,
                context.Options.FileAccessRetryDelayMilliseconds,
                true,
                Path.GetFileName(imagePath));

            // Paragraph properties are cloned before the children are cleared and appended back
            // before the run, so the paragraph keeps its alignment and style and its properties
            // stay first.
            var paragraphProperties = paragraph.ParagraphProperties?.CloneNode(true) as ParagraphProperties;
            paragraph.RemoveAllChildren();

            if (paragraphProperties is not null)
                paragraph.AppendChild(paragraphProperties);

            paragraph.AppendChild(new Run(drawing));
            context.Result.ImagePlaceholdersReplaced++;
        }
        catch (Exception)
        {
            // Any failure while building the drawing leaves the paragraph as missing-image text
            // instead of aborting the export.
            context.Result.AddMissingImage(imagePath);
            ReplaceParagraphText(paragraph, context.Options.MissingImageText);
        }
    }

    private static Dictionary<string, string> ParseImageOptions(string rawOptions)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each `|`-separated part must look like `key=value`. Parts with no `=`, a leading `=`, or
        // `=` as the last character are skipped. Keys are case-insensitive, and a later duplicate
        // overwrites an earlier one. For example, `|width=3|Height=2|x` gives width 3 and height
        // 2.
        foreach (var part in rawOptions.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0 || separator == part.Length - 1)
                continue;

            var key = part[..separator].Trim();
            var value = part[(separator + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(key))
                result[key] = value;
        }

        return result;
    }

    private static double? GetPositiveDoubleOption(IReadOnlyDictionary<string, string> options, string key)
    {
        if (!options.TryGetValue(key, out var value))
            return null;

        // Parsing uses the invariant culture, so `2.5` is accepted and `2,5` fails. Absent,
        // unparsable, zero or negative values all return null, which lets the defaults apply.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : null;
    }

    private static string GetParagraphText(Paragraph paragraph)
        => string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));

    /// <summary>
    /// Replaces text that spans one or more Word runs while preserving the first
    /// affected run and paragraph properties.
    /// </summary>
    private static void ReplaceRange(IReadOnlyList<Text> texts, int start, int length, string replacement)
    {
        var end = start + length;
        var cursor = 0;
        Text? startText = null;
        Text? endText = null;
        var startOffset = 0;
        var endOffset = 0;
        var startIndex = -1;
        var endIndex = -1;

        // Walks cumulative offsets across the texts. For texts `Na`, `me: {{a.` and `b}}!`, the
        // placeholder at 6 with length 7 starts at offset 4 of the second text and ends at offset
        // 3 of the third. The result is `me: VALUE` and `!`.
        for (var i = 0; i < texts.Count; i++)
        {
            var text = texts[i];
            var value = text.Text ?? string.Empty;
            var textStart = cursor;
            var textEnd = textStart + value.Length;

            // Empty texts never hold the start, because `start < textEnd` fails for them. The
            // first non-empty text covering `start` is chosen.
            if (startText is null && start >= textStart && start < textEnd)
            {
                startText = text;
                startOffset = start - textStart;
                startIndex = i;
            }

            // Using `end > textStart` places the end in the text holding the last replaced
            // character. The loop stops there.
            if (end > textStart && end <= textEnd)
            {
                endText = text;
                endOffset = end - textStart;
                endIndex = i;
                break;
            }

            cursor = textEnd;
        }

        // If either end cannot be located, the paragraph is left unchanged.
        if (startText is null || endText is null)
            return;

        var startValue = startText.Text ?? string.Empty;
        var endValue = endText.Text ?? string.Empty;
        var prefix = startValue[..startOffset];
        var suffix = endValue[endOffset..];

        if (startIndex == endIndex)
        {
            startText.Text = prefix + replacement + suffix;
            // Preserve mode keeps leading and trailing spaces of the replacement visible in Word.
            startText.Space = SpaceProcessingModeValues.Preserve;
            return;
        }

        startText.Text = prefix + replacement;
        startText.Space = SpaceProcessingModeValues.Preserve;

        // Middle texts are emptied rather than removed. This keeps their runs and the shared
        // `texts` list intact for the remaining matches, which lie at lower offsets.
        for (var i = startIndex + 1; i < endIndex; i++)
        {
            texts[i].Text = string.Empty;
            texts[i].Space = SpaceProcessingModeValues.Preserve;
        }

        endText.Text = suffix;
        endText.Space = SpaceProcessingModeValues.Preserve;
    }

    private static void ReplaceParagraphText(Paragraph paragraph, string replacement)
    {
        // Paragraph properties and the first run's formatting are kept, so the fallback text looks
        // like the placeholder it replaces. An empty replacement leaves the paragraph with only
        // its properties.
        var properties = paragraph.ParagraphProperties?.CloneNode(true) as ParagraphProperties;
        var firstRunProperties = paragraph.Descendants<RunProperties>().FirstOrDefault()?.CloneNode(true) as RunProperties;
        paragraph.RemoveAllChildren();

        if (properties is not null)
            paragraph.AppendChild(properties);

        if (string.IsNullOrEmpty(replacement))
            return;

        var run = new Run();
        if (firstRunProperties is not null)
            run.AppendChild(firstRunProperties);

        var text = new Text(replacement);
        text.Space = SpaceProcessingModeValues.Preserve;
        run.AppendChild(text);
        paragraph.AppendChild(run);
    }

    /// <summary>
    /// Created once per export and shared by body, header and footer processing. It holds the JSON
    /// root, options, accumulated result and the drawing ID counter.
    /// </summary>
    private sealed class ExportContext
    {
        private uint _nextDrawingId;

        public ExportContext(
            MainDocumentPart mainPart,
            JsonElement root,
            string jsonPath,
            PlaceholderExportOptions options,
            uint nextDrawingId)
        {
            MainPart = mainPart;
            Root = root;
            JsonPath = jsonPath;
            Options = options;
            _nextDrawingId = nextDrawingId;
            Result = new PlaceholderExportResult();
        }

        public MainDocumentPart MainPart { get; }
        public JsonElement Root { get; }
        public string JsonPath { get; }
        public PlaceholderExportOptions Options { get; }
        public PlaceholderExportResult Result { get; }

        public uint NextDrawingId()
        {
            var current = _nextDrawingId;
            // Returns the current ID and then advances. After `uint.MaxValue` it wraps to 1, so 0
            // is never handed out after a wrap.
            _nextDrawingId = _nextDrawingId == uint.MaxValue ? 1U : _nextDrawingId + 1U;
            return current;
        }
    }

}

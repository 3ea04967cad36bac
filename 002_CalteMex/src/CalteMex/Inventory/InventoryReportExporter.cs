/*
 * Turns an inventory session and its items into two exports: a comma-separated table with one row
 * per item, and a Word document built with the Open XML SDK that holds header facts, summary
 * counts, per-user verification totals and exception details. Both exports check their arguments
 * the same way, create the target folder, and share the Describe helpers, which map stored status
 * codes to readable labels and pass unknown codes through unchanged. When formats timestamps in
 * local time and gives an empty string for null, and callers test for that empty string to print a
 * dash instead. CSV cells pass through CsvEscape, and Word text passes through the Paragraph
 * helper.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalteMex.Entities;

namespace CalteMex.Inventory;

public static class InventoryReportExporter
{
    public static void ExportCsv(InventorySession session, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output file is required.", nameof(outputPath));
        }

        // The order of these header columns must match the order of the values added for each item
        // below, so adding or moving a column means changing both lists.
        List<string> lines =
        [
            Csv("Inventory", "Title", "Scope", "Session status", "Started", "Completed", "Specimen", "Record title", "Expected", "Item status", "Expected location", "Observed location", "Checked at", "Checked by", "Scan source", "Resolution", "Resolution at", "Resolution by", "Resolution location", "Resolution movement ID", "Resolution note")
        ];

        string scope = DescribeScope(session);
        // Rows are sorted by the inventory number snapshot, case-insensitively in the current
        // culture, and the session-level columns repeat on every row. A session with no items
        // produces a file with only the header line.
        foreach (InventorySessionItem item in session.Items.OrderBy(i => i.InventoryNumberSnapshot, StringComparer.CurrentCultureIgnoreCase))
        {
            lines.Add(Csv(
                session.InventoryNumber,
                session.Title,
                scope,
                DescribeSessionStatus(session.Status),
                When(session.StartedAt),
                When(session.CompletedAt),
                item.InventoryNumberSnapshot,
                item.RecordTitleSnapshot,
                item.IsExpected ? "Yes" : "No",
                DescribeItemStatus(item.Status),
                item.ExpectedCurrentLocationPathSnapshot,
                item.ObservedLocationPathSnapshot,
                When(item.VerifiedAt),
                item.VerifiedBy,
                DescribeScanSource(item.LastScanSource),
                DescribeResolutionStatus(item.ExceptionResolutionStatus),
                When(item.ExceptionResolutionAt),
                item.ExceptionResolutionBy,
                item.ResolutionLocationPathSnapshot,
                item.ExceptionResolutionMovementId?.ToString(),
                item.ExceptionResolutionNote));
        }

        // Resolving the full path first means a bare name such as report.csv gets the current
        // directory as its folder. CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // Passing true writes a UTF-8 byte order mark, so readers that look for one detect the
        // encoding. WriteAllLines replaces any existing file.
        File.WriteAllLines(outputPath, lines, new System.Text.UTF8Encoding(true));
    }

    public static void ExportWordReport(InventorySession session, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output file is required.", nameof(outputPath));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // An earlier file at the same path is removed before a new package is created there.
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        using WordprocessingDocument wordDocument = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        MainDocumentPart mainPart = wordDocument.AddMainDocumentPart();
        // The body is created together with the document, which is why the null-forgiving read on
        // the next line holds.
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());
        Body body = mainPart.Document.Body!;

        // WordprocessingML font sizes are in half-points, so 32 gives 16 pt here, and the helper's
        // default of 20 gives 10 pt.
        body.Append(Paragraph("CalteMex Inventory Report", bold: true, size: 32));
        body.Append(Paragraph($"{session.InventoryNumber} — {session.Title}", bold: true, size: 26));
        body.Append(Paragraph($"Scope: {DescribeScope(session)}"));
        body.Append(Paragraph($"Status: {DescribeSessionStatus(session.Status)}"));
        body.Append(Paragraph($"Started: {When(session.StartedAt)}"));
        // When returns an empty string for a null CompletedAt, so an unfinished session prints a
        // dash here.
        body.Append(Paragraph($"Completed: {(When(session.CompletedAt).Length == 0 ? "—" : When(session.CompletedAt))}"));
        body.Append(Paragraph($"Created by: {session.CreatedBy ?? "—"}"));
        if (session.AssignedUsers.Count > 0)
        {
            body.Append(Paragraph($"Assigned team: {string.Join(", ", session.AssignedUsers)}"));
        }
        if (!string.IsNullOrWhiteSpace(session.Note))
        {
            body.Append(Paragraph($"Inventory note: {session.Note}"));
        }

        // Spacing before a paragraph is measured in twentieths of a point, so 220 adds 11 pt above
        // this heading.
        body.Append(Paragraph("Summary", bold: true, size: 24, spacingBefore: 220));
        body.Append(Paragraph($"Expected specimens: {session.ExpectedCount:N0}"));
        body.Append(Paragraph($"Verified: {session.VerifiedCount:N0}"));
        body.Append(Paragraph($"Remaining: {session.RemainingCount:N0}"));
        // Counts use N0, which adds group separators and no decimals (1234 becomes 1,234 under an
        // en-US culture). Progress keeps one decimal place.
        body.Append(Paragraph($"Progress: {session.ProgressPercent:0.0}%"));
        body.Append(Paragraph($"Missing: {session.MissingCount:N0}"));
        body.Append(Paragraph($"Unexpected: {session.UnexpectedCount:N0}"));
        body.Append(Paragraph($"Wrong location: {session.WrongLocationCount:N0}"));
        body.Append(Paragraph($"Exceptions: {session.ExceptionCount:N0}"));
        body.Append(Paragraph($"Resolved exceptions: {session.ResolvedExceptionCount:N0}"));
        body.Append(Paragraph($"Flagged for investigation: {session.FlaggedExceptionCount:N0}"));
        body.Append(Paragraph($"Open exceptions: {session.OpenExceptionCount:N0}"));

        body.Append(Paragraph("Team Contribution", bold: true, size: 24, spacingBefore: 240));
        // Only items with a non-blank verifier, a check time, and status Verified, WrongLocation
        // or Unexpected are counted. Names are grouped case-insensitively, so USER and user merge
        // under the key of the first item in the group. Last is the latest check time in each
        // group. Users are ordered by count, highest first, with ties broken by name.
        var userActivity = session.Items
            .Where(i => !string.IsNullOrWhiteSpace(i.VerifiedBy)
                && i.VerifiedAt.HasValue
                && (i.Status is "Verified" or "WrongLocation" or "Unexpected"))
            .GroupBy(i => i.VerifiedBy!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { User = g.Key, Count = g.Count(), Last = g.Max(i => i.VerifiedAt) })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.User, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (userActivity.Count == 0)
        {
            body.Append(Paragraph("No physical verification activity has been recorded yet."));
        }
        else
        {
            foreach (var user in userActivity)
            {
                body.Append(Paragraph($"{user.User}: {user.Count:N0} verified" + (user.Last.HasValue ? $" (last {When(user.Last)})" : string.Empty)));
            }
        }

        body.Append(Paragraph("Exception Details", bold: true, size: 24, spacingBefore: 260));
        // Exceptions are ordered by ExceptionSort (missing, then wrong location, then unexpected,
        // then any other status) and then by inventory number.
        var exceptions = session.Items
            .Where(i => i.HasException)
            .OrderBy(i => ExceptionSort(i.Status))
            .ThenBy(i => i.InventoryNumberSnapshot, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (exceptions.Count == 0)
        {
            body.Append(Paragraph("No missing, unexpected, or wrong-location exceptions were recorded."));
        }
        else
        {
            foreach (InventorySessionItem item in exceptions)
            {
                // When the number snapshot is blank, the SpecimenId is used instead. The title
                // suffix is added only when a title snapshot exists.
                string inventoryNumber = string.IsNullOrWhiteSpace(item.InventoryNumberSnapshot)
                    ? item.SpecimenId.ToString()
                    : item.InventoryNumberSnapshot;
                string title = string.IsNullOrWhiteSpace(item.RecordTitleSnapshot)
                    ? string.Empty
                    : $" — {item.RecordTitleSnapshot}";
                body.Append(Paragraph(inventoryNumber + title, bold: true, spacingBefore: 160));
                body.Append(Paragraph($"Exception: {DescribeItemStatus(item.Status)}"));
                body.Append(Paragraph($"Expected location: {item.ExpectedCurrentLocationPathSnapshot ?? "—"}"));
                body.Append(Paragraph($"Observed location: {item.ObservedLocationPathSnapshot ?? "—"}"));
                body.Append(Paragraph($"Checked: {(When(item.VerifiedAt).Length == 0 ? "—" : When(item.VerifiedAt))}" +
                    (string.IsNullOrWhiteSpace(item.VerifiedBy) ? string.Empty : $" by {item.VerifiedBy}")));
                // DescribeResolutionStatus returns an empty string for a null or empty code, and
                // that case prints as open. Unknown codes print exactly as stored.
                body.Append(Paragraph($"Resolution: {(DescribeResolutionStatus(item.ExceptionResolutionStatus).Length == 0 ? "Open / unresolved" : DescribeResolutionStatus(item.ExceptionResolutionStatus))}"));
                if (!string.IsNullOrWhiteSpace(item.ResolutionLocationPathSnapshot))
                {
                    body.Append(Paragraph($"Resolution location: {item.ResolutionLocationPathSnapshot}"));
                }
                if (item.ExceptionResolutionMovementId.HasValue)
                {
                    body.Append(Paragraph($"Location movement ID: {item.ExceptionResolutionMovementId.Value}"));
                }
                // The recorded line appears if either the time or the person is present. A missing
                // time shows a dash, and a missing person drops the by part.
                if (item.ExceptionResolutionAt.HasValue || !string.IsNullOrWhiteSpace(item.ExceptionResolutionBy))
                {
                    body.Append(Paragraph($"Resolution recorded: {(When(item.ExceptionResolutionAt).Length == 0 ? "—" : When(item.ExceptionResolutionAt))}" +
                        (string.IsNullOrWhiteSpace(item.ExceptionResolutionBy) ? string.Empty : $" by {item.ExceptionResolutionBy}")));
                }
                if (!string.IsNullOrWhiteSpace(item.ExceptionResolutionNote))
                {
                    body.Append(Paragraph($"Resolution note: {item.ExceptionResolutionNote}"));
                }
            }
        }

        // The footer stamps the machine's local time at generation in smaller 9 pt text, 15 pt
        // below the last entry.
        body.Append(Paragraph($"Report generated by CalteMex: {DateTimeOffset.Now.LocalDateTime:yyyy-MM-dd HH:mm}", size: 18, spacingBefore: 300));
        // The XML is written by this Save, and the package is closed when the using declaration
        // disposes wordDocument at the end of the method.
        mainPart.Document.Save();
    }

    /// <summary>
    /// Each character that is invalid in file names on the current platform becomes an underscore,
    /// and a blank number falls back to Inventory. For example, INV/2 becomes
    /// INV_2_Inventory_Report. No extension is added.
    /// </summary>
    public static string SuggestedBaseFileName(InventorySession session)
    {
        string safe = string.IsNullOrWhiteSpace(session.InventoryNumber) ? "Inventory" : session.InventoryNumber;
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }
        return safe + "_Inventory_Report";
    }

    /// <summary>
    /// Only LocationSubtree uses the path snapshot, with a generic label when the snapshot is null.
    /// Every other scope value, including null, reads as the entire collection.
    /// </summary>
    internal static string DescribeScope(InventorySession session)
        => session.ScopeType == "LocationSubtree"
            ? session.ScopeLocationPathSnapshot ?? "Location / subtree"
            : "Entire collection";

    /// <summary>
    /// A null or empty code maps to an empty string, which the Word report checks in order to print
    /// its open wording.
    /// </summary>
    internal static string DescribeResolutionStatus(string status) => status switch
    {
        "FlaggedForInvestigation" => "Flagged for investigation",
        "ResolvedLocationCorrected" => "Resolved — location corrected",
        "ResolvedNoChange" => "Resolved — no data change",
        "ResolvedFoundLater" => "Resolved — found later",
        null or "" => string.Empty,
        _ => status
    };

    /// <summary>
    /// There is no null arm here, so a null status falls through to the discard and comes back as
    /// null. CsvEscape and string interpolation then render it as empty text.
    /// </summary>
    internal static string DescribeItemStatus(string status) => status switch
    {
        "NotChecked" => "Not checked",
        "Verified" => "Verified",
        "NotFound" => "Missing",
        "WrongLocation" => "Wrong location",
        "Unexpected" => "Unexpected",
        "NotAccessible" => "Not accessible",
        "OnLoan" => "On loan",
        "InTransit" => "In transit",
        _ => status
    };

    /// <summary>
    /// A null or empty source becomes an empty CSV cell, and unrecognised sources are written as
    /// stored.
    /// </summary>
    internal static string DescribeScanSource(string source) => source switch
    {
        "Manual" => "Manual",
        "PcScanner" => "PC scanner",
        "PcCamera" => "PC camera",
        "Phone" => "Phone",
        null or "" => string.Empty,
        _ => source
    };

    private static string DescribeSessionStatus(string status) => status switch
    {
        "InProgress" => "In progress",
        "Paused" => "Paused",
        "Completed" => "Completed",
        "Cancelled" => "Cancelled",
        _ => status
    };

    /// <summary>
    /// Lower numbers sort first. Any status outside the three exception kinds shares the last rank,
    /// 3.
    /// </summary>
    private static int ExceptionSort(string status) => status switch
    {
        "NotFound" => 0,
        "WrongLocation" => 1,
        "Unexpected" => 2,
        _ => 3
    };

    /// <summary>
    /// The offset is converted to the machine's local time zone and formatted with a 24-hour clock
    /// to the minute.
    /// </summary>
    private static string When(DateTimeOffset? value)
        => value?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;

    private static string Csv(params string[] values)
        => string.Join(",", values.Select(CsvEscape));

    /// <summary>
    /// Quotes are doubled, and the cell is wrapped in quotes when it holds a comma, quote, CR or
    /// LF. For example, a"b,c becomes "a""b,c". A null value becomes an empty, unquoted cell.
    /// </summary>
    private static string CsvEscape(string value)
    {
        string safe = value ?? string.Empty;
        if (safe.Contains('"'))
        {
            safe = safe.Replace("\"", "\"\"");
        }
        return safe.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{safe}\"" : safe;
    }

    /// <summary>
    /// Builds one paragraph containing a single run. Spacing properties are added only when
    /// spacingBefore is positive, and Preserve keeps leading and trailing spaces in the text. Null
    /// text becomes empty.
    /// </summary>
    private static Paragraph Paragraph(string text, bool bold = false, int size = 20, int spacingBefore = 0)
    {
        RunProperties runProperties = new();
        if (bold)
        {
            runProperties.Append(new Bold());
        }
        runProperties.Append(new FontSize { Val = size.ToString() });

        ParagraphProperties paragraphProperties = spacingBefore > 0
            ? new ParagraphProperties(new SpacingBetweenLines { Before = spacingBefore.ToString() })
            : new ParagraphProperties();

        return new Paragraph(
            paragraphProperties,
            new Run(runProperties, new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }));
    }
}

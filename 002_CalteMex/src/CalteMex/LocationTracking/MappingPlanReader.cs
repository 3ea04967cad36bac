using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CalteMex.LocationTracking;

/// <summary>
/// Reads the rows of a reorganization mapping plan: source, destination and the optional
/// include-descendants and preserve-hierarchy columns. A .xlsx workbook is read from its first
/// worksheet; anything else is read as CSV (comma or semicolon separated, quotes allowed).
/// </summary>
public static class MappingPlanReader
{
    public static IEnumerable<string[]> ReadMappingRows(string path)
    {
        if (string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            return ReadWorkbook(path);
        return File.ReadAllLines(path, Encoding.UTF8)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(ParseCsvLine)
            .ToList();
    }

    private static string[] ParseCsvLine(string line)
    {
        // The separator is whichever of ',' and ';' appears first outside quotes.
        char separator = ',';
        bool quoted = false;
        foreach (char c in line)
        {
            if (c == '"') quoted = !quoted;
            else if (!quoted && (c == ',' || c == ';')) { separator = c; break; }
        }

        var fields = new List<string>();
        var current = new StringBuilder();
        quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { fields.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }

        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }

    private static List<string[]> ReadWorkbook(string path)
    {
        var rows = new List<string[]>();
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart ?? throw new InvalidDataException("The workbook has no content.");
        var sheet = workbook.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault() ?? throw new InvalidDataException("The workbook has no worksheet.");
        var worksheet = (WorksheetPart)workbook.GetPartById(sheet.Id!);
        var shared = workbook.SharedStringTablePart?.SharedStringTable;
        foreach (var row in worksheet.Worksheet.Descendants<Row>())
        {
            var values = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                // Cells are placed by their column letter, so an empty cell between two filled
                // ones keeps its place.
                int column = ColumnIndex(cell.CellReference?.Value);
                while (column >= 0 && values.Count < column) values.Add(string.Empty);
                values.Add(CellText(cell, shared).Trim());
            }

            if (values.Any(v => v.Length > 0)) rows.Add(values.ToArray());
        }

        return rows;
    }

    private static string CellText(Cell cell, SharedStringTable? shared)
    {
        string raw = cell.CellValue?.Text ?? cell.InnerText;
        if (cell.DataType?.Value == CellValues.SharedString && shared is not null && int.TryParse(raw, out int index))
            return shared.ElementAt(index).InnerText;
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? string.Empty;
        return raw;
    }

    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return -1;
        int index = 0;
        foreach (char c in reference!)
        {
            if (!char.IsLetter(c)) break;
            index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }

        return index - 1;
    }
}

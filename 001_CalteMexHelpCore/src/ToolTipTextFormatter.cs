using System.Text;

namespace CalteMex.Help.Core;

/// <summary>
/// Formats interface tooltip text for readable, consistently wrapped tooltips.
/// </summary>
public static class ToolTipTextFormatter
{
    /// <summary>
    /// The default maximum visible line length used by interface tooltips.
    /// </summary>
    public const int DefaultLineLength = 72;

    /// <summary>
    /// Wraps tooltip text while preserving deliberate blank lines and existing paragraph breaks.
    /// </summary>
    /// <param name="text">The tooltip text.</param>
    /// <param name="maxLineLength">The maximum number of characters on a normal wrapped line.</param>
    /// <returns>Wrapped tooltip text using the environment's newline characters.</returns>
    public static string Wrap(string? text, int maxLineLength = DefaultLineLength)
    {
        // Null becomes an empty string; an empty string is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Lengths below 24, including zero or negative values, are raised to 24.
        maxLineLength = Math.Max(24, maxLineLength);

        // CRLF is replaced before lone CR, so one CRLF doesn't become two breaks.
        string normalized = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        string[] sourceLines = normalized.Split('\n');
        List<string> wrappedLines = new List<string>();

        foreach (string sourceLine in sourceLines)
        {
            // Short lines and whitespace-only lines are kept verbatim, so blank lines and inner
            // spacing survive.
            if (sourceLine.Length <= maxLineLength || string.IsNullOrWhiteSpace(sourceLine))
            {
                wrappedLines.Add(sourceLine);
                continue;
            }

            // A null separator splits on any whitespace, so runs of spaces collapse to one.
            string[] words = sourceLine.Split(
                default(char[]),
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            StringBuilder current = new StringBuilder();

            foreach (string word in words)
            {
                // The 1 accounts for the space that would join the word to the current line.
                if (current.Length > 0 && current.Length + 1 + word.Length > maxLineLength)
                {
                    wrappedLines.Add(current.ToString());
                    current.Clear();
                }

                // An overlong word is hard-split. With a limit of 24, a 60-character word gives
                // lines of 24 and 24, and its last 12 characters start the next line.
                if (word.Length > maxLineLength)
                {
                    if (current.Length > 0)
                    {
                        wrappedLines.Add(current.ToString());
                        current.Clear();
                    }

                    int offset = 0;
                    while (word.Length - offset > maxLineLength)
                    {
                        wrappedLines.Add(word.Substring(offset, maxLineLength));
                        offset += maxLineLength;
                    }

                    if (offset < word.Length)
                    {
                        current.Append(word.Substring(offset));
                    }

                    continue;
                }

                if (current.Length > 0)
                {
                    current.Append(' ');
                }

                current.Append(word);
            }

            if (current.Length > 0)
            {
                wrappedLines.Add(current.ToString());
            }
        }

        // Output uses Environment.NewLine whatever line endings the input had.
        return string.Join(Environment.NewLine, wrappedLines);
    }
}

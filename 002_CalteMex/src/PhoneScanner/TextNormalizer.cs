/*
 * Small text clean-ups used when turning JSON values into display text.
 */
using System;
using System.Text.RegularExpressions;

namespace PhoneScanner;

internal static class TextNormalizer
{
    /// <summary>
    /// Converts CR and CRLF to LF and tabs to spaces, merges runs of spaces but not newlines, and
    /// trims; null or blank gives empty.
    /// </summary>
    public static string CollapseWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\t", " ", StringComparison.Ordinal);

        cleaned = Regex.Replace(cleaned, @"[ ]{2,}", " ");
        return cleaned.Trim();
    }

    /// <summary>
    /// Underscores become spaces, whitespace is collapsed and the first character upper-cased:
    /// "rank_key" gives "Rank key".
    /// </summary>
    public static string ToSentenceCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var text = value.Replace('_', ' ');
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }
}

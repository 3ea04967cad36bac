/*
 * Turns HTML help pages into plain text, heading lists and titles using regular expressions rather
 * than a parser. ExtractPlainText removes script and style blocks and comments, then any remaining
 * tags, then decodes entities and collapses whitespace. The heading and title helpers match their
 * elements and pass the inner markup back through it. Matching is lazy, so the first closing tag
 * ends each element.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace CalteMex.Help.Core;

public static partial class HtmlTextExtractor
{
  public static string ExtractPlainText(string html)
  {
    if (string.IsNullOrWhiteSpace(html)) return string.Empty;
    // Script and style blocks are removed before the generic tag pass so their contents do not end
    // up as text.
    string withoutScripts = ScriptRegex().Replace(html, " ");
    string withoutStyles = StyleRegex().Replace(withoutScripts, " ");
    string withoutComments = CommentRegex().Replace(withoutStyles, " ");
    // Tags become spaces rather than nothing, so "a<br>b" yields "a b" instead of "ab".
    string withoutTags = TagRegex().Replace(withoutComments, " ");
    // Decoding comes after tag removal, so encoded markup such as &lt;b&gt; survives as literal
    // text.
    string decoded = WebUtility.HtmlDecode(withoutTags);
    // Every whitespace run, including newlines and the spaces left by removed tags, becomes one
    // space.
    return WhiteSpaceRegex().Replace(decoded, " ").Trim();
  }

  public static IReadOnlyList<string> ExtractHeadings(string html)
  {
    var headings = new List<string>();
    // Only h2 and h3 count as headings, since h1 serves as the title. Either end accepts 2 or 3,
    // so an h2 closed by </h3> still matches. Headings with no text are skipped.
    foreach (Match match in HeadingRegex().Matches(html))
    {
      string heading = ExtractPlainText(match.Groups[1].Value);
      if (!string.IsNullOrWhiteSpace(heading)) headings.Add(heading);
    }
    return headings;
  }

  public static string ExtractTitle(string html, string fallback)
  {
    Match h1 = H1Regex().Match(html);
    // An h1 takes precedence over the title element, even when the h1 has no text.
    if (h1.Success) return ExtractPlainText(h1.Groups[1].Value);
    Match title = TitleRegex().Match(html);
    // The " - CalteMex Help" suffix is removed wherever it appears in the title, ignoring case.
    if (title.Success) return ExtractPlainText(title.Groups[1].Value).Replace(" - CalteMex Help", string.Empty, StringComparison.OrdinalIgnoreCase);
    // The fallback is returned unchanged when neither element is present.
    return fallback;
  }

  [GeneratedRegex(@"<script\b[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex ScriptRegex();
  private static partial Regex ScriptRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<style\b[^>]*>.*?</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex StyleRegex();
  private static partial Regex StyleRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline)] private static partial Regex CommentRegex();
  private static partial Regex CommentRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<[^>]+>", RegexOptions.Singleline)] private static partial Regex TagRegex();
  private static partial Regex TagRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"\s+")] private static partial Regex WhiteSpaceRegex();
  private static partial Regex WhiteSpaceRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<h[23]\b[^>]*>(.*?)</h[23]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex HeadingRegex();
  private static partial Regex HeadingRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<h1\b[^>]*>(.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex H1Regex();
  private static partial Regex H1Regex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  [GeneratedRegex(@"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex TitleRegex();
  private static partial Regex TitleRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
}

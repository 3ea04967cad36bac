/*
 * Ranks help topics against a free-text query by scanning every document in the repository's
 * search index. The query yields a normalized phrase and a list of distinct tokens with stop words
 * removed. Each document earns points for every term found in its title, headings, chapter and
 * body, plus a bonus for the whole phrase and another for matching all terms. Documents whose file
 * name is not in the manifest, or that score nothing, are skipped. Results come back best first,
 * each with an excerpt around the first hit.
 */
using System.Text.RegularExpressions;

namespace CalteMex.Help.Core;

public sealed partial class HelpSearchEngine
{
  /// <summary>
  /// Common words are dropped from the terms so they do not inflate scores.
  /// </summary>
  private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
  { "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "how", "in", "is", "it", "of", "on", "or", "that", "the", "this", "to", "use", "with", "your" };
  private readonly HelpRepository _repository;
  public HelpSearchEngine(HelpRepository repository) => _repository = repository;

  public IReadOnlyList<HelpSearchResult> Search(string query, int maximumResults = 100)
  {
    if (string.IsNullOrWhiteSpace(query)) return [];
    // Surrounding whitespace and double quotes are removed before normalizing, so a quoted query
    // and the same words unquoted give the same phrase.
    string phrase = HelpIndexBuilder.Normalize(query.Trim().Trim('"'));
    List<string> terms = Tokenize(query).Where(t => !StopWords.Contains(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    // A query made only of stop words or one-letter tokens falls back to the phrase itself as its
    // single term.
    if (terms.Count == 0 && phrase.Length > 0) terms.Add(phrase);
    var results = new List<HelpSearchResult>();
    foreach (HelpSearchDocument document in _repository.SearchIndex.Documents)
    {
      HelpTopic? topic = _repository.FindTopic(document.FileName);
      if (topic is null) continue;
      // Title, chapter and headings are lowercased to match the lowercase tokens; the body uses
      // the index's stored normalized text.
      string title = document.Title.ToLowerInvariant();
      string chapter = document.Chapter.ToLowerInvariant();
      string headings = string.Join(' ', document.Headings).ToLowerInvariant();
      string body = document.NormalizedText;
      double score = 0;
      int matched = 0;
      foreach (string term in terms)
      {
        bool hit = false;
        // Weights per term: title 18, headings 9, chapter 4, and 1.4 per body occurrence capped at
        // 12. For example, a term in the title that also appears twice in the body scores 18 + 2.8
        // = 20.8.
        if (title.Contains(term, StringComparison.Ordinal)) { score += 18; hit = true; }
        if (headings.Contains(term, StringComparison.Ordinal)) { score += 9; hit = true; }
        if (chapter.Contains(term, StringComparison.Ordinal)) { score += 4; hit = true; }
        int occurrences = CountOccurrences(body, term);
        if (occurrences > 0) { score += Math.Min(occurrences, 12) * 1.4; hit = true; }
        if (hit) matched++;
      }
      // The phrase bonus comes once, from the best field only, and only for phrases longer than
      // two characters.
      if (phrase.Length > 2)
      {
        if (title.Contains(phrase, StringComparison.Ordinal)) score += 45;
        else if (headings.Contains(phrase, StringComparison.Ordinal)) score += 25;
        else if (body.Contains(phrase, StringComparison.Ordinal)) score += 18;
      }
      // The all-terms bonus needs at least two terms, so a one-word query never gets it.
      if (matched == terms.Count && terms.Count > 1) score += 12;
      if (score <= 0) continue;
      results.Add(new()
      {
        Topic = topic,
        Score = score,
        Excerpt = CreateExcerpt(document.Text, terms, phrase)
      });
    }
    // Ties are ordered by topic title in the current culture; a maximumResults below 1 still
    // allows one result.
    return results.OrderByDescending(r => r.Score).ThenBy(r => r.Topic.Title, StringComparer.CurrentCultureIgnoreCase).Take(Math.Max(1, maximumResults)).ToList();
  }

  /// <summary>
  /// Tokens start with a letter or digit and may go on with letters, digits, apostrophes and
  /// hyphens; one-character tokens are dropped.
  /// </summary>
  private static List<string> Tokenize(string query) => TokenRegex().Matches(query.ToLowerInvariant()).Cast<Match>().Select(m => m.Value).Where(v => v.Length > 1).ToList();
  [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}'-]*", RegexOptions.CultureInvariant)]
  private static partial Regex TokenRegex();
  private static partial Regex TokenRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
  private static int CountOccurrences(string text, string term)
  {
    int count = 0, offset = 0;
    // Counts non-overlapping matches and stops at 20, since scoring uses at most 12.
    while ((offset = text.IndexOf(term, offset, StringComparison.Ordinal)) >= 0)
    { count++; offset += term.Length; if (count >= 20) break; }
    return count;
  }
  private static string CreateExcerpt(string text, IReadOnlyList<string> terms, string phrase)
  {
    if (string.IsNullOrWhiteSpace(text)) return string.Empty;
    // The excerpt centres on the phrase when it is long enough, else on the first term found in
    // the original text (ignoring case), else it starts at the beginning.
    int index = phrase.Length > 2 ? text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) : -1;
    if (index < 0) foreach (string term in terms) { index = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); if (index >= 0) break; }
    if (index < 0) index = 0;
    // The excerpt keeps up to 90 characters before the hit and 320 in total. For example, a hit at
    // 500 in 1000-character text gives characters 410 to 729, with an ellipsis at both ends.
    int start = Math.Max(0, index - 90);
    int length = Math.Min(320, text.Length - start);
    string excerpt = text.Substring(start, length).Trim();
    if (start > 0) excerpt = "…" + excerpt;
    if (start + length < text.Length) excerpt += "…";
    return excerpt;
  }
}

/*
 * Plain data classes that mirror the help metadata JSON files, the search index, and the search
 * and validation results. Strings default to empty and lists to empty, so a JSON property that is
 * left out leaves them empty rather than null. JsonIgnore keeps the computed properties out of
 * serialized output.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Help.Core;

public sealed class HelpPackageInfo
{
  public string Product { get; set; } = "CalteMex";
  public string HelpTitle { get; set; } = "CalteMex Help";
  public string ContentVersion { get; set; } = string.Empty;
  public string DefaultTopic { get; set; } = "index.htm";
  /// <summary>
  /// Compared, ignoring case, with the search index's fingerprint to decide whether the index must
  /// be rebuilt.
  /// </summary>
  public string ContentFingerprint { get; set; } = string.Empty;
  public int FormatVersion { get; set; }
  public int TopicCount { get; set; }
  public DateTimeOffset GeneratedUtc { get; set; }
}

public sealed class HelpTopic
{
  /// <summary>
  /// Zero marks a topic with no context id; FindContext cannot reach such topics.
  /// </summary>
  public int ContextId { get; set; }
  public string Symbol { get; set; } = string.Empty;
  public string Chapter { get; set; } = string.Empty;
  public string Title { get; set; } = string.Empty;
  public string FileName { get; set; } = string.Empty;
  public string Status { get; set; } = string.Empty;
  public string Sha256 { get; set; } = string.Empty;
  public string Summary { get; set; } = string.Empty;
  /// <summary>
  /// For example, Title "Printing" and Chapter "Reports" give "Printing — Reports"; a blank chapter
  /// gives the title alone.
  /// </summary>
  [JsonIgnore] public string DisplayText => string.IsNullOrWhiteSpace(Chapter) ? Title : Title + " — " + Chapter;
}

public sealed class HelpTocNode
{
  public string Title { get; set; } = string.Empty;
  public int ContextId { get; set; }
  public string FileName { get; set; } = string.Empty;
  public List<HelpTocNode> Children { get; set; } = [];
}

public sealed class HelpKeywordEntry
{
  public string Keyword { get; set; } = string.Empty;
  public List<string> TopicFiles { get; set; } = [];
}

public sealed class HelpUiContextMap
{
  /// <summary>
  /// Form and control names map to context ids, with keys matched case-sensitively.
  /// </summary>
  public Dictionary<string, int> Forms { get; set; } = new(StringComparer.Ordinal);
  public Dictionary<string, int> Controls { get; set; } = new(StringComparer.Ordinal);
}

public sealed class HelpSearchIndex
{
  public string ContentFingerprint { get; set; } = string.Empty;
  public int FormatVersion { get; set; }
  public DateTimeOffset CreatedUtc { get; set; }
  public List<HelpSearchDocument> Documents { get; set; } = [];
}

public sealed class HelpSearchDocument
{
  public int ContextId { get; set; }
  public string Chapter { get; set; } = string.Empty;
  public string Title { get; set; } = string.Empty;
  public string FileName { get; set; } = string.Empty;
  public List<string> Headings { get; set; } = [];
  public string Text { get; set; } = string.Empty;
  /// <summary>
  /// Holds the body in the form that search terms are matched against, while Text keeps the
  /// readable form used for excerpts.
  /// </summary>
  public string NormalizedText { get; set; } = string.Empty;
}

public sealed class HelpSearchResult
{
  public required HelpTopic Topic { get; init; }
  public required string Excerpt { get; init; }
  /// <summary>
  /// The sum of the field weights computed by HelpSearchEngine; higher scores rank first.
  /// </summary>
  public double Score { get; init; }
}

public sealed class HelpValidationIssue
{
  public required string Severity { get; init; }
  public required string Message { get; init; }
  public string? FileName { get; init; }
}

public sealed class HelpValidationReport
{
  public string ContentRoot { get; init; } = string.Empty;
  public int TopicCount { get; set; }
  public int ContextCount { get; set; }
  public int KeywordCount { get; set; }
  public int TocTopicCount { get; set; }
  public List<HelpValidationIssue> Issues { get; } = [];
  /// <summary>
  /// Severity is matched by name, ignoring case; any other severity counts toward neither total.
  /// </summary>
  [JsonIgnore] public int ErrorCount => Issues.Count(i => i.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase));
  [JsonIgnore] public int WarningCount => Issues.Count(i => i.Severity.Equals("Warning", StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// Warnings do not affect validity.
  /// </summary>
  [JsonIgnore] public bool IsValid => ErrorCount == 0;
}

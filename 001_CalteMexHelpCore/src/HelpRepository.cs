/*
 * Loads the help metadata JSON files from the located content root into an immutable in-memory
 * repository, and answers topic lookups by file name or context id. Load reads the package,
 * manifest, table of contents, keyword and UI-context files, each of which must exist and
 * deserialize to a non-null value. It then picks a search index: the packaged one if its
 * fingerprint matches the package's, else a cached copy with a matching fingerprint, else a
 * freshly built one that it saves to the cache. The constructor builds both lookup dictionaries
 * once, and GetTopicPath resolves a topic to an existing file under the content root.
 */
using System.Text.Json;

namespace CalteMex.Help.Core;

public sealed class HelpRepository
{
  /// <summary>
  /// Property names bind case-insensitively, so metadata keys do not have to match the camel-case
  /// policy exactly.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
  private readonly Dictionary<string, HelpTopic> _topicsByFile;
  private readonly Dictionary<int, HelpTopic> _topicsByContext;

  private HelpRepository(string contentRoot, HelpPackageInfo package, List<HelpTopic> topics, List<HelpTocNode> toc, List<HelpKeywordEntry> keywords, HelpUiContextMap uiContexts, HelpSearchIndex searchIndex)
  {
    ContentRoot = contentRoot; Package = package; Topics = topics; Toc = toc; Keywords = keywords; UiContexts = uiContexts; SearchIndex = searchIndex;
    // ToDictionary throws if two topics share a file name (ignoring case), so the manifest must
    // list each file once.
    _topicsByFile = topics.ToDictionary(t => t.FileName, StringComparer.OrdinalIgnoreCase);
    // Context id 0 means the topic has no context and is left out; when several topics share an
    // id, the first in manifest order wins.
    _topicsByContext = topics.Where(t => t.ContextId != 0).GroupBy(t => t.ContextId).ToDictionary(g => g.Key, g => g.First());
  }

  public string ContentRoot { get; }
  public HelpPackageInfo Package { get; }
  public IReadOnlyList<HelpTopic> Topics { get; }
  public IReadOnlyList<HelpTocNode> Toc { get; }
  public IReadOnlyList<HelpKeywordEntry> Keywords { get; }
  public HelpUiContextMap UiContexts { get; }
  public HelpSearchIndex SearchIndex { get; }

  public static HelpRepository Load(string? contentRoot = null, bool rebuildIndexWhenStale = true, string? cacheRoot = null)
  {
    string root = HelpContentLocator.Locate(contentRoot);
    HelpPackageInfo package = ReadJson<HelpPackageInfo>(Path.Combine(root, "help-package.json"));
    List<HelpTopic> topics = ReadJson<List<HelpTopic>>(Path.Combine(root, "help-manifest.json"));
    List<HelpTocNode> toc = ReadJson<List<HelpTocNode>>(Path.Combine(root, "help-toc.json"));
    List<HelpKeywordEntry> keywords = ReadJson<List<HelpKeywordEntry>>(Path.Combine(root, "help-keywords.json"));
    HelpUiContextMap ui = ReadJson<HelpUiContextMap>(Path.Combine(root, "help-ui-contexts.json"));
    HelpSearchIndex? index = TryReadJson<HelpSearchIndex>(Path.Combine(root, "help-search-index.json"));
    // A missing index, or one whose fingerprint differs (ignoring case) from the package's, does
    // not describe the current content.
    if (rebuildIndexWhenStale && (index is null || !index.ContentFingerprint.Equals(package.ContentFingerprint, StringComparison.OrdinalIgnoreCase)))
    {
      // Without a cache root, the cache goes under the user's local application data folder.
      string cache = string.IsNullOrWhiteSpace(cacheRoot) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalteMex", "HtmlHelp") : Path.GetFullPath(cacheRoot);
      Directory.CreateDirectory(cache);
      string cacheIndex = Path.Combine(cache, "help-search-index.json");
      HelpSearchIndex? cached = TryReadJson<HelpSearchIndex>(cacheIndex);
      // The cached index is reused only if it was built for the same fingerprint; otherwise a new
      // one is built from the topic files and written to the cache for the next load.
      if (cached is not null && cached.ContentFingerprint.Equals(package.ContentFingerprint, StringComparison.OrdinalIgnoreCase)) index = cached;
      else { index = HelpIndexBuilder.Build(root, topics, package.ContentFingerprint); HelpIndexBuilder.Save(cacheIndex, index); }
    }
    // The index can still be null here only when rebuildIndexWhenStale is false; this build is not
    // saved.
    index ??= HelpIndexBuilder.Build(root, topics, package.ContentFingerprint);
    return new(root, package, topics, toc, keywords, ui, index);
  }

  /// <summary>
  /// Only the last path segment is looked up, so "sub/intro.htm" and "intro.htm" find the same
  /// topic.
  /// </summary>
  public HelpTopic? FindTopic(string? fileName) => string.IsNullOrWhiteSpace(fileName) ? null : _topicsByFile.TryGetValue(Path.GetFileName(fileName), out HelpTopic? topic) ? topic : null;
  public HelpTopic? FindContext(int contextId) => _topicsByContext.TryGetValue(contextId, out HelpTopic? topic) ? topic : null;
  public string GetTopicPath(string? fileName)
  {
    HelpTopic topic = FindTopic(fileName) ?? throw new FileNotFoundException("Unknown help topic.", fileName);
    string candidate = Path.GetFullPath(Path.Combine(ContentRoot, topic.FileName));
    // The trailing separator stops a sibling folder such as "help2" from passing the prefix check
    // for the root "help".
    string prefix = Path.GetFullPath(ContentRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    // Rejects manifest file names such as "..\x.htm" that resolve to a path outside the content
    // root.
    if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The resolved help topic is outside the help content folder.");
    if (!File.Exists(candidate)) throw new FileNotFoundException("The help topic file is missing.", candidate);
    return candidate;
  }
  private static T ReadJson<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path, System.Text.Encoding.UTF8), JsonOptions) is { } value ? value : throw new InvalidDataException("The help metadata file is empty or invalid: " + path);
  /// <summary>
  /// Any read or parse failure, including an empty or null document, returns default instead of
  /// throwing, so a bad index only leads to a rebuild.
  /// </summary>
  private static T? TryReadJson<T>(string path) { try { return File.Exists(path) ? ReadJson<T>(path) : default; } catch { return default; } }
}

/*
 * Finds the folder that holds the help content, builds and saves a searchable JSON index of its
 * topic pages, and checks the package for consistency. Locate returns the first candidate folder
 * that has both help-package.json and index.htm. Validate calls Locate, loads the repository
 * without rebuilding a stale index, and records problems as report issues. ComputeFingerprint
 * produces the value that Build stores in the index, tying the index to the exact content it was
 * made from. Save and SaveReport write indented, camel-case JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalteMex.Help.Core;

public static class HelpContentLocator
{
    public const string ContentFolderName = "HelpContent";

    /// <summary>
    /// Candidates are tried in this order: the explicit argument, the CALTEMEX_HELP_CONTENT
    /// variable, HelpContent beside the executable, Help/Html beside the executable, then
    /// HelpContent under the current directory. A blank argument or variable is skipped rather than
    /// tried.
    /// </summary>
    public static string Locate(string? explicitPath = null)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(explicitPath)) candidates.Add(explicitPath);

        var fromEnvironment = Environment.GetEnvironmentVariable("CALTEMEX_HELP_CONTENT");
        if (!string.IsNullOrWhiteSpace(fromEnvironment)) candidates.Add(fromEnvironment);

        candidates.Add(Path.Combine(AppContext.BaseDirectory, ContentFolderName));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "Help", "Html"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, ContentFolderName));

        foreach (var candidate in candidates)
        {
            string full;
            // GetFullPath throws on a malformed path, so that candidate is skipped and the search
            // goes on to the next one.
            try
            {
                full = Path.GetFullPath(candidate);
            }
            catch
            {
                continue;
            }

            // Both marker files must be present; a folder that has only one of them is passed
            // over.
            if (File.Exists(Path.Combine(full, "help-package.json")) &&
                File.Exists(Path.Combine(full, "index.htm")))
            {
                return full;
            }
        }

        throw new DirectoryNotFoundException(
            "CalteMex HTML help content could not be found. Expected a HelpContent folder containing help-package.json and index.htm beside the application.");
    }
}

public static partial class HelpIndexBuilder
{
    /// <summary>
    /// Used by Save. Case-insensitive property names only matter when reading JSON back with these
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Documents are ordered by title, using the current culture and ignoring case. Topics whose
    /// file is missing are left out without notice, so the document count can be lower than the
    /// topic count. CreatedUtc records when the index was built, not when the content changed.
    /// </summary>
    public static HelpSearchIndex Build(string contentRoot, IEnumerable<HelpTopic> topics, string fingerprint)
    {
        var index = new HelpSearchIndex
        {
            FormatVersion = 1,
            ContentFingerprint = fingerprint,
            CreatedUtc = DateTimeOffset.UtcNow
        };

        foreach (var topic in topics.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var path = Path.Combine(contentRoot, topic.FileName);
            if (!File.Exists(path)) continue;

            // The same HTML feeds both the plain-text and the heading extraction.
            var html = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var text = HtmlTextExtractor.ExtractPlainText(html);
            index.Documents.Add(new HelpSearchDocument
            {
                ContextId = topic.ContextId,
                Chapter = topic.Chapter,
                Title = topic.Title,
                FileName = topic.FileName,
                Headings = HtmlTextExtractor.ExtractHeadings(html).ToList(),
                Text = text,
                NormalizedText = Normalize(text)
            });
        }

        return index;
    }

    /// <summary>
    /// Files are hashed in ordinal, case-insensitive name order. Each one adds its lower-cased name
    /// and then its raw bytes. The result therefore ignores topic order and name casing, but it
    /// changes with any byte edit, any rename, or any file that appears or disappears. The result
    /// is 64 lower-case hex characters.
    /// </summary>
    public static string ComputeFingerprint(string contentRoot, IEnumerable<HelpTopic> topics)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var topic in topics.OrderBy(t => t.FileName, StringComparer.OrdinalIgnoreCase))
        {
            var path = Path.Combine(contentRoot, topic.FileName);
            if (!File.Exists(path)) continue;
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(topic.FileName.ToLowerInvariant()));
            hash.AppendData(File.ReadAllBytes(path));
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// The index is written to outputPath plus ".tmp" and then moved over the target, so the target
    /// never holds a half-written index. The text is UTF-8 without a byte-order mark.
    /// </summary>
    public static void Save(string outputPath, HelpSearchIndex index)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var temporaryPath = outputPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(index, JsonOptions), new System.Text.UTF8Encoding(false));
        File.Move(temporaryPath, outputPath, overwrite: true);
    }

    /// <summary>
    /// Example: "  Print\t\nSetup " becomes "print setup". Each run of whitespace collapses to one
    /// space before trimming.
    /// </summary>
    public static string Normalize(string value)
    {
        var folded = value.ToLowerInvariant();
        return WhiteSpaceRegex().Replace(folded, " ").Trim();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpaceRegex();
    private static partial Regex WhiteSpaceRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
}

public static partial class HelpPackageValidator
{
    /// <summary>
    /// Locate can still throw here, before the report exists. Only a failure while loading the
    /// repository is turned into a single Error issue, followed by an early return.
    /// </summary>
    public static HelpValidationReport Validate(string? contentRoot = null)
    {
        var root = HelpContentLocator.Locate(contentRoot);
        var report = new HelpValidationReport
        {
            ContentRoot = root
        };

        HelpRepository repository;
        try
        {
            repository = HelpRepository.Load(root, rebuildIndexWhenStale: false);
        }
        catch (Exception ex)
        {
            report.Issues.Add(new HelpValidationIssue
            {
                Severity = "Error",
                Message = ex.Message
            });
            return report;
        }

        report.TopicCount = repository.Topics.Count;
        // A ContextId of 0 counts as having no context; those topics are left out of this count
        // and out of the duplicate check.
        report.ContextCount = repository.Topics.Count(t => t.ContextId != 0);
        report.KeywordCount = repository.Keywords.Count;
        report.TocTopicCount = CountTocTopics(repository.Toc);

        // Each shared context ID yields one error that lists every file using it.
        foreach (var group in repository.Topics.Where(t => t.ContextId != 0)
                     .GroupBy(t => t.ContextId)
                     .Where(g => g.Count() > 1))
        {
            report.Issues.Add(new HelpValidationIssue
            {
                Severity = "Error",
                Message = $"Duplicate context ID {group.Key}: {string.Join(", ", group.Select(t => t.FileName))}"
            });
        }

        // This case-insensitive set of manifest file names is the reference for every link,
        // keyword and contents check below.
        var topicFiles = repository.Topics.Select(t => t.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var topic in repository.Topics)
        {
            var path = Path.Combine(root, topic.FileName);
            if (!File.Exists(path))
            {
                report.Issues.Add(new HelpValidationIssue
                {
                    Severity = "Error",
                    FileName = topic.FileName,
                    Message = "Topic file is missing."
                });
                continue;
            }

            var html = File.ReadAllText(path);
            // Fewer than 80 characters of visible text gives a warning, not an error.
            if (HtmlTextExtractor.ExtractPlainText(html).Length < 80)
            {
                report.Issues.Add(new HelpValidationIssue
                {
                    Severity = "Warning",
                    FileName = topic.FileName,
                    Message = "Topic contains very little visible text."
                });
            }

            foreach (Match match in LocalLinkRegex().Matches(html))
            {
                // The fragment and query are removed, so "setup.htm#step2" becomes "setup.htm".
                // Targets that are empty, or that start with "http" (which covers https) or
                // "mailto:", are not checked.
                var target = match.Groups[1].Value.Split('#')[0].Split('?')[0];
                if (string.IsNullOrWhiteSpace(target) ||
                    target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var extension = Path.GetExtension(target);
                // For .htm targets only the file name is compared with the manifest, so
                // "sub/a.htm" passes if a.htm is a topic. Any other extension, .html included, is
                // checked as a file relative to the content root, with forward slashes converted
                // first.
                if (extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
                {
                    if (!topicFiles.Contains(Path.GetFileName(target)))
                    {
                        report.Issues.Add(new HelpValidationIssue
                        {
                            Severity = "Error",
                            FileName = topic.FileName,
                            Message = $"Broken topic link: {target}"
                        });
                    }
                }
                else if (!File.Exists(Path.GetFullPath(Path.Combine(root, target.Replace('/', Path.DirectorySeparatorChar)))))
                {
                    report.Issues.Add(new HelpValidationIssue
                    {
                        Severity = "Error",
                        FileName = topic.FileName,
                        Message = $"Missing local resource: {target}"
                    });
                }
            }
        }

        // Each keyword target that is not in the manifest produces its own error.
        foreach (var keyword in repository.Keywords)
        {
            foreach (var file in keyword.TopicFiles.Where(f => !topicFiles.Contains(f)))
            {
                report.Issues.Add(new HelpValidationIssue
                {
                    Severity = "Error",
                    Message = $"Index keyword '{keyword.Keyword}' references missing topic {file}."
                });
            }
        }

        // Contents nodes at every depth must name a manifest topic.
        foreach (var node in Flatten(repository.Toc))
        {
            if (!topicFiles.Contains(node.FileName))
            {
                report.Issues.Add(new HelpValidationIssue
                {
                    Severity = "Error",
                    Message = $"Contents entry '{node.Title}' references missing topic {node.FileName}."
                });
            }
        }

        // The topic count declared in the package must match the number of manifest entries.
        if (repository.Package.TopicCount != repository.Topics.Count)
        {
            report.Issues.Add(new HelpValidationIssue
            {
                Severity = "Error",
                Message = $"help-package.json declares {repository.Package.TopicCount} topics, but the manifest contains {repository.Topics.Count}."
            });
        }

        return report;
    }

    /// <summary>
    /// The report is written as indented camel-case JSON and replaces any existing file at path.
    /// </summary>
    public static void SaveReport(HelpValidationReport report, string path)
    {
        var options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        File.WriteAllText(path, JsonSerializer.Serialize(report, options));
    }

    private static int CountTocTopics(IEnumerable<HelpTocNode> nodes) => Flatten(nodes).Count();

    /// <summary>
    /// Walks depth first, yielding each node before its children, through nested lazy iterators.
    /// </summary>
    private static IEnumerable<HelpTocNode> Flatten(IEnumerable<HelpTocNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Flatten(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// Captures the quoted value of an href or src attribute, case-insensitively. The value must
    /// begin with a character other than '#', so links that are only a fragment, such as "#top",
    /// are never matched.
    /// </summary>
    [GeneratedRegex(@"(?:href|src)\s*=\s*[""']([^""'#]+(?:#[^""']*)?)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex LocalLinkRegex();
    private static partial Regex LocalLinkRegex() => GeneratedRegexAttribute.For(System.Reflection.MethodBase.GetCurrentMethod()!);
}

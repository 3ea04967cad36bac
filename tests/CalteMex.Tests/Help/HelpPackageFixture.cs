/*
 * Builds a throwaway help package in a fresh temp folder for the viewer tests. It holds two HTML
 * topics, with the index linking to the storage topic, and JSON files for the package header,
 * manifest, contents, one keyword and a form-to-context map. The constructor writes everything
 * before returning, so the package is complete before any test loads it. Dispose deletes the
 * folder and everything under it.
 */
using System.Text.Json;

namespace CalteMex.Tests.Help;

/// <summary>A small help package written to a temp folder: two topics, contents, keywords and a context map.</summary>
internal sealed class HelpPackageFixture : IDisposable
{
    /// <summary>
    /// The default second body holds the word "drawer", which the keyword file points at; tests can
    /// pass another body to vary what the storage topic contains.
    /// </summary>
    public HelpPackageFixture(string secondTopicBody = "<p>Cabinets and drawers hold each fossil specimen; moving a specimen records where it went.</p>")
    {
        // The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own folder.
        Root = Path.Combine(Path.GetTempPath(), "caltemex-help-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Write("index.htm", "<html><head><title>Welcome - CalteMex Help</title></head><body><h1>Welcome</h1><p>CalteMex keeps a museum's fossil collection: specimens, sites, taxonomy and geology in one place.</p><a href=\"storage.htm\">Storage</a></body></html>");
        Write("storage.htm", "<html><body><h1>Storage locations</h1><h2>Moving specimens</h2>" + secondTopicBody + "</body></html>");
        // The default topic and topic count agree with the two topics written above.
        Json("help-package.json", new { product = "CalteMex", defaultTopic = "index.htm", contentFingerprint = "f1", topicCount = 2 });
        // Context ids 1000 and 2000 are the ones the contents and the form map refer to.
        Json("help-manifest.json", new[]
        {
            new { contextId = 1000, title = "Welcome", chapter = "Start", fileName = "index.htm" },
            new { contextId = 2000, title = "Storage locations", chapter = "Inventory", fileName = "storage.htm" },
        });
        Json("help-toc.json", new[] { new { title = "Welcome", contextId = 1000, fileName = "index.htm" } });
        Json("help-keywords.json", new[] { new { keyword = "drawer", topicFiles = new[] { "storage.htm" } } });
        Json("help-ui-contexts.json", new { forms = new Dictionary<string, int> { ["MainForm"] = 1000 } });
    }

    public string Root { get; }

    /// <summary>
    /// The cache folder is not created here, but because it sits inside Root the recursive delete
    /// removes it too.
    /// </summary>
    public string CacheRoot => Path.Combine(Root, "cache");

    public void Write(string fileName, string html) => File.WriteAllText(Path.Combine(Root, fileName), html);

    private void Json(string fileName, object value) => File.WriteAllText(Path.Combine(Root, fileName), JsonSerializer.Serialize(value));

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, which can leave the folder behind but never
        // fails the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

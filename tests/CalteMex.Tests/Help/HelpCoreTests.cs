/*
 * Tests the core pieces of the help system against a small help package fixture. They cover
 * loading topics, contents and context ids, full-text search, HTML to text extraction, tooltip
 * wrapping, favorites storage and package validation. The last test runs the validator and the
 * loader on the help package found beside the test program instead of on the fixture.
 */
using CalteMex.Help.Core;
using CalteMex.Help.WinForms;

namespace CalteMex.Tests.Help;

public class HelpCoreTests
{
    [Fact]
    public void Repository_loads_topics_contents_and_context_links()
    {
        using var package = new HelpPackageFixture();

        HelpRepository repository = HelpRepository.Load(package.Root, cacheRoot: package.CacheRoot);

        Assert.Equal(new[] { "index.htm", "storage.htm" }, repository.Topics.Select(t => t.FileName));
        Assert.Equal("Welcome", Assert.Single(repository.Toc).Title);
        Assert.Equal("storage.htm", repository.FindContext(2000)!.FileName);
        Assert.Equal(1000, repository.UiContexts.Forms["MainForm"]);
        // The shipped package has no index, so one is built for the cache folder.
        Assert.True(File.Exists(Path.Combine(package.CacheRoot, "help-search-index.json")));
    }

    [Fact]
    public void Search_finds_a_topic_by_a_word_of_its_body_and_nothing_for_an_absent_word()
    {
        using var package = new HelpPackageFixture();
        var engine = new HelpSearchEngine(HelpRepository.Load(package.Root, cacheRoot: package.CacheRoot));

        HelpSearchResult hit = Assert.Single(engine.Search("cabinets"));
        Assert.Equal("storage.htm", hit.Topic.FileName);
        // The query is lowercase while the excerpt may show Cabinets capitalised, so the match
        // must ignore case.
        Assert.Contains("Cabinets", hit.Excerpt, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(engine.Search("trilobite"));
    }

    [Fact]
    public void Html_extractor_gives_title_and_plain_text()
    {
        const string body = "<style>p{color:red}</style><script>var x = '<b>';</script><p>Print&nbsp;a <b>label</b>.</p><!-- hidden -->";

        // The ' - CalteMex Help' suffix is removed from the page title.
        Assert.Equal("Labels", HtmlTextExtractor.ExtractTitle("<html><head><title>Labels - CalteMex Help</title></head><body>" + body + "</body></html>", "fallback"));
        // Style, script and comment content is dropped and the non-breaking space becomes a plain
        // space. The tag boundary before the full stop leaves a space in 'label .'.
        Assert.Equal("Print a label .", HtmlTextExtractor.ExtractPlainText(body));
    }

    [Fact]
    public void Tooltip_formatter_wraps_a_long_text_at_word_boundaries()
    {
        string text = string.Join(" ", Enumerable.Repeat("specimen", 20));

        // Each word is 8 characters. Three words with their spaces take 26 characters and a fourth
        // would reach 35, so each line holds three words and the last line holds two.
        string[] lines = ToolTipTextFormatter.Wrap(text, 30).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        Assert.True(lines.Length > 1);
        Assert.All(lines, line => Assert.True(line.Length <= 30, line));
        // Joining the lines with single spaces restores the input, so breaks fall only at spaces
        // and no text is lost.
        Assert.Equal(text, string.Join(" ", lines));
    }

    [Fact]
    public void Favorites_are_kept_across_a_new_store()
    {
        using var package = new HelpPackageFixture();
        // The name is toggled in a different case than the later lookup, so the stored name must
        // match without case.
        new FavoritesStore(package.Root).Toggle("Storage.htm");

        var reopened = new FavoritesStore(package.Root);

        Assert.True(reopened.Contains("storage.htm"));
        reopened.Toggle("storage.htm");
        // Toggling an existing favorite removes it, and a fresh store sees the removal.
        Assert.Empty(new FavoritesStore(package.Root).Files);
    }

    [Fact]
    public void Validator_reports_a_broken_local_link_and_passes_a_sound_package()
    {
        using var sound = new HelpPackageFixture();
        Assert.True(HelpPackageValidator.Validate(sound.Root).IsValid);

        // This body links to loans.htm, a topic the package lacks. The issue is reported against
        // storage.htm, the topic that carries the body.
        using var broken = new HelpPackageFixture("<p>Cabinets and drawers hold each fossil specimen; see <a href=\"loans.htm\">loans</a> for specimens that left.</p>");
        HelpValidationReport report = HelpPackageValidator.Validate(broken.Root);

        HelpValidationIssue issue = Assert.Single(report.Issues);
        Assert.Equal("storage.htm", issue.FileName);
        Assert.Contains("loans.htm", issue.Message);
        Assert.False(report.IsValid);
    }

    [Fact]
    public void The_help_package_shipped_beside_the_program_is_found_and_valid()
    {
        string root = HelpContentLocator.Locate();

        HelpValidationReport report = HelpPackageValidator.Validate(root);

        Assert.True(report.IsValid, string.Join("; ", report.Issues.Select(i => i.Message)));
        Assert.Equal("index.htm", HelpRepository.Load(root, rebuildIndexWhenStale: false).Package.DefaultTopic);
    }
}

/*
 * Copies the theme definitions shipped with the application into the test output folder, clears
 * the theme cache so they are read again, and checks the built-in list, one built-in profile and
 * how theme values are normalized. Dispose deletes the copied folder and clears the cache again so
 * later tests do not see these assets.
 */
using App.Dialogs;
using CalteMex.Theming;

namespace CalteMex.Tests.Startup;

[Collection("CalteMex data folder")]
public sealed class ThemeCatalogTests : IDisposable
{
    private readonly string _folder = Path.Combine(AppContext.BaseDirectory, "ThemeAssets");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
        // The cache is cleared after deletion so no later test reuses themes loaded from the
        // removed folder.
        ThemeCatalog.ClearCache();
    }

    [Fact]
    public void The_shipped_theme_definitions_load_and_an_unknown_theme_value_is_normalized()
    {
        // The relative climb from the test output folder to the application source depends on the
        // repository and build output layout.
        string shipped = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "002_CalteMex", "src", "App", "Dialogs", "ThemeAssets", "BuiltInThemes.json"));
        Directory.CreateDirectory(_folder);
        File.Copy(shipped, Path.Combine(_folder, "BuiltInThemes.json"), true);
        // Clearing after the copy makes the catalog read the freshly copied file instead of
        // earlier cached results.
        ThemeCatalog.ClearCache();

        // The built-in list must hold exactly these two themes, in this order.
        Assert.Equal(new[] { CalteMexTheme.RegularWindows, CalteMexTheme.CalteMexGraphite }, CalteMexThemeCatalog.BuiltIn.Select(t => t.Id).ToArray());
        ThemeProfile graphite = ThemeProfile.CreateBuiltIn(CalteMexTheme.CalteMexGraphite);
        Assert.True(graphite.IsDark);
        Assert.Equal("CalteMex Graphite", graphite.Name);

        // A cast integer value is expected to normalize to Graphite, while Custom is kept as it
        // is.
        Assert.Equal(CalteMexTheme.CalteMexGraphite, CalteMexThemeCatalog.Normalize((CalteMexTheme)42));
        Assert.Equal(CalteMexTheme.Custom, CalteMexThemeCatalog.Normalize(CalteMexTheme.Custom));
    }
}

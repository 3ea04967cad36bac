/*
 * Creates and names the reusable profile catalogs (dropdown, geology and taxonomy) in a
 * Collection's folders. Requested names are made file-safe, with a fallback when nothing usable
 * remains. The dropdown and taxonomy creators write a file only when none exists, and return its
 * path either way.
 */
using DataQualityForms;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Persistence;
using CalteMex.UI;
using CalteMex.UI.Dropdowns;

namespace CalteMex.Collections.Setup;

public sealed class CollectionProfileSetupService
{
    public string NormalizeProfileName(string? value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_' and trailing dots are cut. For example,
        // "Rock/Units." becomes "Rock_Units", while "..." or blank input becomes the fallback.
        string text = new string((value ?? string.Empty).Trim()
            .Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }
    public string EnsureEmptyTaxonomyProfile(string taxonomyRoot, string? requestedName)
    {
        if (string.IsNullOrWhiteSpace(taxonomyRoot))
            throw new ArgumentException("A taxonomy profile folder is required.", nameof(taxonomyRoot));

        string name = NormalizeProfileName(requestedName, "New_Taxonomy_Profile");
        Directory.CreateDirectory(taxonomyRoot);

        string file = Path.Combine(taxonomyRoot, name + ".json");
        // An existing taxonomy file is left as it is; only a missing one gets a freshly saved
        // TaxonomyStore.
        if (!File.Exists(file))
        {
            var store = new TaxonomyStore();
            store.SaveToPath(file);
        }

        return file;
    }
    public string CreateGenericDropdownProfile(
        string dropdownRoot,
        string? requestedName,
        IEnumerable<SiteLocationSetup>? siteLocations = null)
    {
        if (string.IsNullOrWhiteSpace(dropdownRoot))
            throw new ArgumentException("A dropdown profile folder is required.", nameof(dropdownRoot));

        string profileName = NormalizeProfileName(
            requestedName,
            "New_Dropdown_Profile");

        Directory.CreateDirectory(dropdownRoot);

        var store = new DropdownCatalogStore();

        string filePath = Path.Combine(Path.GetFullPath(dropdownRoot), profileName + ".json");

        // The catalog is built even when the file already exists, but it is saved only when the
        // file is missing.
        var catalog = BuildGenericPaleontologyDropdownCatalog(siteLocations);

        if (!File.Exists(filePath))
            store.Save(filePath, catalog);

        return filePath;
    }

    /// <summary>
    /// "Empty" here still means the generic catalog, just without site locations.
    /// </summary>
    public string CreateEmptyDropdownProfile(string dropdownRoot, string? requestedName)
    {
        return CreateGenericDropdownProfile(dropdownRoot, requestedName, null);
    }

    public string CreateEmptyGeologyProfile(string geologyRoot, string? requestedName)
    {
        if (string.IsNullOrWhiteSpace(geologyRoot))
            throw new ArgumentException("A geology profile folder is required.", nameof(geologyRoot));

        string name = NormalizeProfileName(requestedName, "New_Geology_Profile");
        Directory.CreateDirectory(geologyRoot);
        var store = new JsonGeologyCatalogStore();
        string file = store.BuildProfileFilePath(geologyRoot, name);
        // Unlike the other creators, this one always saves. It loads what the store returns for
        // the path, sets the profile name to the normalised name, and writes it back.
        GeologyCatalog catalog = store.Load(file).Catalog;
        catalog.Profile.Name = name;
        store.Save(file, catalog, false);
        return file;
    }
    public SiteDropdownCatalogRoot BuildGenericPaleontologyDropdownCatalog(
        IEnumerable<SiteLocationSetup>? siteLocations = null)
    {
        return SiteDropdownCatalogBuilder.CreateSiteDropdownCatalog(siteLocations);
    }

    public SiteDropdownCatalogRoot BuildDefaultDropdownCatalog()
    {
        return BuildGenericPaleontologyDropdownCatalog();
    }
}

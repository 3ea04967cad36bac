/*
 * Keeps one process-wide AppSettings instance, read from the user's settings file or a packaged
 * fallback, and writes changes back. Load returns the cached object after the first read, Reload
 * always rereads, and Save replaces the cache with the caller's object. All three update the cache
 * under the same lock, and every read or write passes through EnsureDefaults so the sections other
 * code dereferences are not null. Reads initialize the theme manager, while Save notifies title
 * bars and the theme only when its option flags ask. A combo-box binding and an editor base class
 * that reloads its bindings follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Taxonomy.Descriptions;
using CalteMex.Theming;
using CalteMex.UI;
using FreePreview;

public static class AppSettingsStore
{
    /// <summary>
    /// Guards the cache and the file replacement. Serialization in Save happens before the lock is
    /// taken.
    /// </summary>
    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Null until the first Load or Reload. After that, every Load returns this same instance, so
    /// changes one caller makes to it are seen by all others.
    /// </summary>
    private static AppSettings _cachedSettings;

    private static string FilePath => CalteMexPaths.SettingsFilePath;

    /// <summary>
    /// The first call reads disk and initializes the theme manager under the lock, so concurrent
    /// first calls read the file only once.
    /// </summary>
    public static AppSettings Load()
    {
        lock (SyncRoot)
        {
            if (_cachedSettings != null)
            {
                return _cachedSettings;
            }

            _cachedSettings = ReadFromDisk();
            ApplicationThemeManager.Initialize(_cachedSettings.Appearance);
            return _cachedSettings;
        }
    }

    /// <summary>
    /// Replaces the cached object with a fresh read. References obtained earlier from Load still
    /// point at the old instance.
    /// </summary>
    public static AppSettings Reload()
    {
        lock (SyncRoot)
        {
            _cachedSettings = ReadFromDisk();
            ApplicationThemeManager.Initialize(_cachedSettings.Appearance);
            return _cachedSettings;
        }
    }

    /// <summary>
    /// Order matters: defaults are filled in before serializing so the file has no null sections,
    /// paths are rewritten for storage, then the file is replaced and the cache updated.
    /// Notifications run after the lock is released.
    /// </summary>
    public static void Save(AppSettings settings, AppSettingsSaveOptions options = AppSettingsSaveOptions.ApplyUserInterface)
    {
        ArgumentNullException.ThrowIfNull(settings);
        EnsureDefaults(settings);

        string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        // Rewrites file paths in the JSON for storage against the settings file path; ReadFromDisk
        // resolves them back with ResolveJsonPathsForRuntime.
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json, FilePath, false);

        lock (SyncRoot)
        {
            string directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a .tmp file and then moving it over the target with overwrite means a
            // failed write leaves the previous settings file in place instead of a truncated one.
            string tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, FilePath, true);
            // The caller's object becomes the cache, so later Load calls return it directly.
            _cachedSettings = settings;
        }

        // Flags are tested bitwise, so a value that combines several options triggers each
        // matching notification.
        if ((options & AppSettingsSaveOptions.NotifyTitleBars) != 0)
        {
            UserControlTitleBarStyleManager.NotifySettingsChanged(settings.UserControlPanels.TitleBar);
        }

        if ((options & AppSettingsSaveOptions.ApplyAppearance) != 0)
        {
            ApplicationThemeManager.SelectAppearance(settings.Appearance);
        }
    }

    /// <summary>
    /// Only malformed JSON is caught; other failures, such as I/O errors, propagate to the caller.
    /// </summary>
    private static AppSettings ReadFromDisk()
    {
        CalteMexPaths.EnsureWritableLayout();

        AppSettings settings;
        // The user's file wins. If it does not exist, the packaged default file is read, and if
        // neither exists, built-in defaults are used.
        string sourcePath = File.Exists(FilePath) ? FilePath : CalteMexPaths.PackagedSettingsFilePath;
        if (!File.Exists(sourcePath))
        {
            settings = new AppSettings();
        }
        else
        {
            try
            {
                string json = PortableFilePathService.ResolveJsonPathsForRuntime(File.ReadAllText(sourcePath), sourcePath);
                // A JSON literal null deserializes to null and falls back to a new AppSettings.
                settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch (JsonException)
            {
                // Malformed JSON is replaced by defaults. The file is left as it is, so the next
                // Save overwrites it.
                settings = new AppSettings();
            }
        }

        EnsureDefaults(settings);
        return settings;
    }

    /// <summary>
    /// Replaces null sections and collections, and normalizes the theme, the tooltip dictionary and
    /// the external searches. It runs on each load and each save, so both the cache and the written
    /// file have complete sections.
    /// </summary>
    private static void EnsureDefaults(AppSettings settings)
    {
        settings.CalteMex ??= new CalteMexSettings();
        settings.CalteMex.General ??= new GeneralSettings();

        settings.Appearance ??= new ApplicationAppearanceSettings();
        settings.Appearance.Theme = CalteMexThemeCatalog.Normalize(settings.Appearance.Theme);
        settings.Appearance.Normalize();

        settings.UserControlPanels ??= new UserControlPanelsSettings();
        settings.UserControlPanels.TitleBar ??= new UserControlTitleBarSettings();
        settings.UserControlPanels.CollapsiblePanels ??= new CollapsibleSpecimenPanelsSettings();
        // Recreated as case-insensitive only when null; an existing loaded dictionary keeps its
        // own comparer.
        settings.UserControlPanels.CollapsiblePanels.CollapsedState ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        settings.Tooltip ??= new TooltipSettings();
        settings.Tooltip.Normalize();

        settings.Recovery ??= new RecoverySettings();

        settings.Guidance ??= new GuidanceSettings();
        GuidanceSettings guidance = settings.Guidance;
        guidance.FirstSpecimenOfferCollectionIds ??= new List<string>();
        guidance.FirstSpecimenWelcomeCollectionIds ??= new List<string>();
        guidance.FirstSpecimenSavedCollectionIds ??= new List<string>();
        guidance.ImageGuidanceCollectionIds ??= new List<string>();
        guidance.IdentificationGuidanceCollectionIds ??= new List<string>();
        guidance.ExplorerMilestoneCollectionIds ??= new List<string>();
        guidance.DataQualityMilestoneCollectionIds ??= new List<string>();
        guidance.BackupMilestoneCollectionIds ??= new List<string>();
        guidance.HundredSpecimenMilestoneCollectionIds ??= new List<string>();

        // A missing search list gets the built-in defaults rather than an empty list; an existing
        // list is normalized.
        settings.ExternalTaxonSearches ??= ExternalTaxonSearchSettings.CreateDefault();
        TaxonSearchUtilities.NormalizeSearches(settings.ExternalTaxonSearches);

        settings.hiddenSettings ??= new HiddenSettings();
        settings.hiddenSettings.SpecimenPanelOrder ??= new List<string>();
        settings.hiddenSettings.SitePanelOrder ??= new List<string>();
    }
}

/// <summary>
/// Ties a combo box to a function that supplies its items, with an optional free-text box and
/// warning icon. The two cache properties hold the last captured selection and text.
/// </summary>
public sealed class DropdownFieldBinding
{
    public DropdownFieldBinding(ComboBox comboBox, Func<IEnumerable<WinFormsMdiPrototype.DropdownItem2>> loadItems, TextBox freeTextBox = null, PictureBox warningIcon = null)
    {
        ComboBox = comboBox;
        LoadItems = loadItems;
        FreeTextBox = freeTextBox;
        WarningIcon = warningIcon;
    }

    public ComboBox ComboBox { get; }

    public TextBox FreeTextBox { get; }

    public PictureBox WarningIcon { get; }

    public Func<IEnumerable<WinFormsMdiPrototype.DropdownItem2>> LoadItems { get; }

    public Action RequestAutoSave { get; set; }

    public WinFormsMdiPrototype.DropdownValue2 DropdownCache { get; set; }

    public string TextCache { get; set; }

    /// <summary>
    /// Calls LoadItems on every reload, so the item source is evaluated again each time.
    /// </summary>
    public void ReloadItems()
    {
        WinFormsMdiPrototype.DropdownUiHelper2.ReloadComboItems(ComboBox, LoadItems());
    }

    /// <summary>
    /// Captures the current combo selection. TextCache is filled from its label only when it is
    /// blank, so text already present is kept; with TextCache "" and a selection labeled "Shale",
    /// TextCache becomes "Shale".
    /// </summary>
    public void SyncFromComboSelection()
    {
        DropdownCache = WinFormsMdiPrototype.DropdownUiHelper2.GetSelectedDropdownValue(ComboBox);
        if (string.IsNullOrWhiteSpace(TextCache))
        {
            TextCache = DropdownCache?.Label;
        }
    }
}

/// <summary>
/// Section editor that holds dropdown bindings. Derived editors add to DropdownFields and call
/// ReloadAllDropdownFields to refresh every combo in the order the bindings were added.
/// </summary>
public abstract class DropdownSectionEditorControlBase<TRoot, TSection> : WinFormsMdiPrototype.SectionEditorControlBase<TRoot, TSection>
    where TRoot : class
    where TSection : class, new()
{
    protected List<DropdownFieldBinding> DropdownFields { get; } = new List<DropdownFieldBinding>();

    protected void ReloadAllDropdownFields()
    {
        foreach (DropdownFieldBinding binding in DropdownFields)
        {
            binding.ReloadItems();
        }
    }
}

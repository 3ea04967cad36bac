/*
 * Helpers of the main window for classifying candidate files, collecting setting values from
 * memory and settings files, choosing a site through a searchable dialog, and creating, cloning
 * and deleting record files. Site names come from a fallback chain over the site JSON, ending in a
 * locality text built from address parts. A clone first prompts for an identifier, then builds a
 * unique file name in _currentRepositoryRoot. It then saves the JSON, updates the search index,
 * refreshes the index list, selects the new item and opens it, in that order. Deletion and
 * selection work on full paths, which are also the keys of the per-path caches and open-document
 * maps.
 */
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Distribution;
using CalteMex.Help.WinForms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using CalteMex.Persistence;
using Text = System.Text.Json;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Gets a value indicating whether the specified path points to a JSON document with taxonomic rank properties.
        /// </summary>
        /// <param name="filePath">Path to classify.</param>
        /// <returns>True when the JSON root object holds a matching rank property; otherwise, false.</returns>
        private static bool IsRankedDocument(string filePath)
        {
            // Every failure, including unreadable files and malformed JSON, is swallowed and
            // reported as false, so callers can probe arbitrary paths without guarding.
            try
            {
                RankArrayPropertyMatcher matcher = new RankArrayPropertyMatcher();

                if (!File.Exists(filePath))
                {
                    return false;
                }

                // Trailing commas and comments are tolerated, so hand-edited files such as JSON
                // with comments still classify; anything stricter would make such files fail the
                // check.
                using var document = JsonDocument.Parse(
                    File.ReadAllText(filePath, Encoding.UTF8),
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    });

                // An array or scalar root cannot carry rank properties, so only object roots go on
                // to the property test.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                matcher.rankNames = new[]
                {
                    "Kingdoms",
                    "Phyla",
                    "Classes",
                    "Orders",
                    "Families",
                    "Genera",
                    "Species"
                };

                // Only top-level properties are tested, and the first one the matcher accepts ends
                // the scan; nested rank arrays do not count.
                return document.RootElement.EnumerateObject().Any(matcher.IsArrayRankProperty);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the selected directory contains any JSON file at its top level.
        /// </summary>
        /// <param name="directoryPath">Directory to classify.</param>
        /// <returns>True when the directory holds at least one JSON file; otherwise, false.</returns>
        private static bool HasJsonFiles(string directoryPath)
        {
            // A blank or missing directory is rejected before enumeration, so the try block below
            // only has to cover access errors raised while listing.
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return false;
            }

            try
            {
                // Only the top level is searched; a JSON file in a subfolder does not make the
                // directory qualify.
                return Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly).Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a candidate model text file should be indexed by CalteMex.
        /// </summary>
        /// <param name="filePath">Path to classify.</param>
        /// <returns>True when the path is compatible with the plain FOSSIL model file type; otherwise, false.</returns>
        private static bool IsCandidateFile(string filePath)
        {
            try
            {
                // Missing files and blank paths are rejected first, so the attribute lookup below
                // runs only on files that existed at the time of the check.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return false;
                }

                var fileName = Path.GetFileName(filePath);

                // A leading tilde excludes the file, so a name such as "~draft.json" is never
                // indexed even though its extension matches.
                if (string.IsNullOrWhiteSpace(fileName) || fileName.StartsWith("~", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var fileInfo = new FileInfo(filePath);

                // Hidden files are skipped regardless of extension.
                if ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return false;
                }

                var extension = Path.GetExtension(filePath);

                // Accepts .json, .jsonc and .txt in any letter case, and also names with no
                // extension: "notes" and "notes." both yield an empty extension and pass.
                return extension.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".jsonc", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
                       string.IsNullOrWhiteSpace(extension);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed, non-blank values of the named properties, gathered first from the
        /// in-memory _settings and then from each existing settings file: the main file, the
        /// packaged file and the settings file of every site. Property names match without regard
        /// to case.
        /// </summary>
        private IEnumerable<string> FindSettingValues(params string[] propertyNames)
        {
            var values = new List<string>();

            try
            {
                var names = new HashSet<string>(propertyNames, StringComparer.OrdinalIgnoreCase);

                // In-memory settings are scanned before any file, and the final Distinct keeps
                // first occurrences, so their values come first in the result.
                values.AddRange(ScanObjectValues(_settings, names, 0));

                // Paths that do not exist are dropped and duplicates differing only in case are
                // removed, so a settings file shared by two sites is read once.
                var candidatePaths = new[]
                    {
                        CalteMexPaths.SettingsFilePath,
                        CalteMexPaths.PackagedSettingsFilePath
                    }
                    .Concat(GetSiteFilePaths()
                        .Select(GetSettingsFilePath))
                    .Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var settingsPath in candidatePaths)
                {
                    // Each file has its own try block, so one malformed settings file does not
                    // stop the others from being read.
                    try
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                        values.AddRange(ScanJsonValues(document.RootElement, names));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Blank values are dropped, the rest are trimmed and then deduplicated without regard
            // to case. For example, " Foo " followed later by "foo" leaves only "Foo".
            return values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Shows a modal list of the site JSON files in _sitesRepositoryRoot and returns the chosen
        /// file's full path. It returns null when there are no sites, the dialog is cancelled,
        /// nothing is selected or an error occurs; errors are reported in a message box.
        /// </summary>
        private string SelectSiteFile()
        {
            try
            {
                ChoiceSearchDialogState state = new ChoiceSearchDialogState();

                // Creating the folder first means an empty sites repository is reported as "no
                // site found" rather than failing the enumeration.
                Directory.CreateDirectory(_sitesRepositoryRoot);

                List<string> siteFiles = Directory.EnumerateFiles(_sitesRepositoryRoot, "*.json", SearchOption.TopDirectoryOnly)
                    .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                if (siteFiles.Count == 0)
                {
                    MessageBox.Show(
                        this,
                        "No site JSON file was found in:\n" + _sitesRepositoryRoot,
                        "Select site",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return null;
                }

                state.choices = new List<ChoiceItem>();

                // The display text defaults to the file name without extension and is replaced
                // only by a non-blank resolved name. A file that cannot be read or parsed keeps
                // its file name instead of being dropped from the list.
                foreach (string siteFile in siteFiles)
                {
                    string displayText = Path.GetFileNameWithoutExtension(siteFile);

                    try
                    {
                        string json = File.ReadAllText(siteFile, Encoding.UTF8);
                        string siteName = ResolveSiteName(json);

                        if (!string.IsNullOrWhiteSpace(siteName))
                        {
                            displayText = siteName.Trim();
                        }
                    }
                    catch
                    {
                    }

                    state.choices.Add(new ChoiceItem
                    {
                        FilePath = siteFile,
                        DisplayText = displayText
                    });
                }

                // OrderBy is a stable sort, so sites with the same display text stay in the
                // file-name order set when the list was built.
                state.choices = state.choices.OrderBy(choice => choice.DisplayText, StringComparer.CurrentCultureIgnoreCase).ToList();

                state.dlg = new Form();

                try
                {
                    state.dlg.Text = "Select site";
                    state.dlg.StartPosition = FormStartPosition.CenterParent;
                    state.dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    state.dlg.MinimizeBox = false;
                    state.dlg.MaximizeBox = false;
                    state.dlg.ShowInTaskbar = false;
                    state.dlg.ClientSize = new Size(700, 500);

                    // Attaches the help topic for creating a specimen from a site to this dialog.
                    HtmlHelpService.SetContext(state.dlg, HelpContextIds.CreatingASpecimenFromASite);

                    var lbl = new Label
                    {
                        Left = 12,
                        Top = 12,
                        Width = 660,
                        Height = 22,
                        Text = "Choose the site to use for the new specimen record:"
                    };

                    state.txtSearch = new TextBox
                    {
                        Left = 12,
                        Top = 40,
                        Width = 660,
                        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                    };

                    state.lst = new ListBox
                    {
                        Left = 12,
                        Top = 72,
                        Width = 660,
                        Height = 350,
                        Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                    };

                    var btnOk = new Button
                    {
                        Text = "OK",
                        DialogResult = DialogResult.OK,
                        Width = 100,
                        Height = 30,
                        Left = 460,
                        Top = 440,
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                    };

                    var btnCancel = new Button
                    {
                        Text = "Cancel",
                        DialogResult = DialogResult.Cancel,
                        Width = 100,
                        Height = 30,
                        Left = 572,
                        Top = 440,
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                    };

                    // Typing in the search box and double-clicking an item are handled by the
                    // state object, which holds the choices and controls shared between these
                    // handlers.
                    state.txtSearch.TextChanged += state.OnSearchTextChanged;
                    state.lst.DoubleClick += state.OnItemChosen;

                    // Enter triggers the OK button and Escape the Cancel button, each closing the
                    // dialog with its DialogResult.
                    state.dlg.AcceptButton = btnOk;
                    state.dlg.CancelButton = btnCancel;

                    state.dlg.Controls.Add(lbl);
                    state.dlg.Controls.Add(state.txtSearch);
                    state.dlg.Controls.Add(state.lst);
                    state.dlg.Controls.Add(btnOk);
                    state.dlg.Controls.Add(btnCancel);

                    // The filter runs once with empty text before the dialog opens, so the list is
                    // filled from the current choices rather than being empty.
                    state.ApplyFilter(string.Empty);

                    if (state.dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        return null;
                    }

                    // OK with no item selected still returns null, so callers treat it like a
                    // cancellation.
                    var selectedChoice = state.lst.SelectedItem as ChoiceItem;

                    if (selectedChoice == null)
                    {
                        return null;
                    }

                    return selectedChoice.FilePath;
                }
                finally
                {
                    // The dialog is disposed on every exit, including the early returns inside the
                    // try block.
                    if (state.dlg != null)
                    {
                        state.dlg.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Select site",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return null;
            }
        }

        /// <summary>
        /// Returns the first non-null name found in this order: top-level site_name, top-level
        /// name, then name fields under site_identity and record_identity, and finally the locality
        /// text. Invalid JSON throws, which callers must catch. A property that is present but
        /// empty returns "" rather than null, so it ends the chain.
        /// </summary>
        private string ResolveSiteName(string json)
        {
            using var document = JsonDocument.Parse(json);

            var root = document.RootElement;

            return GetPropertyText(root, "site_name") ??
                   GetPropertyText(root, "name") ??
                   GetNestedPropertyText(root, "site_identity", "site_name") ??
                   GetNestedPropertyText(root, "site_identity", "name") ??
                   GetNestedPropertyText(root, "record_identity", "title") ??
                   GetNestedPropertyText(root, "record_identity", "name") ??
                   BuildLocalityText(root);
        }

        /// <summary>
        /// Builds each part from the top level, then site_direction, then localisation. Blank parts
        /// are removed and repeats are dropped without regard to case, and the rest are joined with
        /// " - ". For example, locality "A", region "B", province "b" and country "C" give "A - B -
        /// C".
        /// </summary>
        private string BuildLocalityText(JsonElement root)
        {
            string locality = GetPropertyText(root, "locality_name") ??
                        GetNestedPropertyText(root, "site_direction", "locality_name") ??
                        GetNestedPropertyText(root, "localisation", "locality_name");

            string region = GetPropertyText(root, "region") ??
                         GetNestedPropertyText(root, "site_direction", "region") ??
                         GetNestedPropertyText(root, "localisation", "region");

            string province = GetPropertyText(root, "province_state") ??
                        GetNestedPropertyText(root, "site_direction", "province_state") ??
                        GetNestedPropertyText(root, "localisation", "province_state");

            string country = GetPropertyText(root, "country") ??
                        GetNestedPropertyText(root, "site_direction", "country") ??
                        GetNestedPropertyText(root, "localisation", "country");

            var parts = new[] { locality, region, province, country }
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Null rather than an empty string lets ResolveSiteName's caller fall back to the file
            // name.
            if (parts.Count <= 0)
            {
                return null;
            }

            return string.Join(" - ", parts);
        }

        /// <summary>
        /// Finds the first property whose name matches without regard to case. A string value
        /// returns its unescaped text; any other kind returns its JSON text, so the number 12
        /// becomes "12". A non-object element or a missing property gives null.
        /// </summary>
        private string GetPropertyText(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        return property.Value.GetString();
                    }

                    return property.Value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Only the first parent property with a matching name is considered. If it is not an
        /// object the result is null, even if a later property with the same name would qualify.
        /// </summary>
        private string GetNestedPropertyText(JsonElement element, string parentName, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, parentName, StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind != JsonValueKind.Object)
                    {
                        return null;
                    }

                    return GetPropertyText(property.Value, propertyName);
                }
            }

            return null;
        }

        private void CreateFromSelected()
        {
            // The writability check runs before dispatch, so neither clone path can write into a
            // collection that refuses edits.
            if (!RequireWritableCollection("create a record from the selected record"))
            {
                return;
            }

            if (_currentKind == CollectionKind.Sites)
            {
                CloneSiteRecord();

                return;
            }

            CloneSpecimenRecord();
        }

        /// <summary>
        /// Clones the selected index entry into a new specimen file named after an inventory number
        /// the user enters. The new record is then indexed, selected and opened.
        /// </summary>
        private void CloneSpecimenRecord()
        {
            IndexEntry entry = GetSelectedIndexEntry();

            if (entry == null)
            {
                MessageBox.Show(
                    this,
                    "First, select a specimen from the index.",
                    "New specimen from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            string sourcePath = GetEntryPath(entry);

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                MessageBox.Show(
                    this,
                    "The source specimen file could not be found.",
                    "New specimen from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            try
            {
                sourcePath = Path.GetFullPath(sourcePath);

                Directory.CreateDirectory(_currentRepositoryRoot);

                // The inventory number is asked for before the source is read, so cancelling
                // leaves nothing written and no file is read.
                string inventoryNumber = PromptInventoryNumber("New specimen from selected");

                if (string.IsNullOrWhiteSpace(inventoryNumber))
                {
                    SetStatus("New specimen from selected cancelled (inventory number is required)");
                    return;
                }

                // The source text is transformed in two steps: the duplication step first, then
                // the inventory number and a unique_id (if one is missing) are written under
                // record_identity.
                var raw = DuplicateSpecimenJson(File.ReadAllText(sourcePath, Encoding.UTF8));
                raw = SetInventoryNumber(raw, inventoryNumber);

                // The file name comes from the inventory number. A clash gets a numeric suffix
                // rather than overwriting an existing specimen.
                var newPath = BuildUniqueSpecimenPath(_currentRepositoryRoot, inventoryNumber);

                // The new record is saved before the search index is updated and the list
                // refreshed. The item can only be selected after the refresh, because the list is
                // rebuilt from what was saved.
                JsonStore.SaveRawJson(newPath, raw, "Create record from existing");
                UpdateSearchIndexForFile(newPath, raw);

                RefreshIndexList(true);
                SelectIndexItemByPath(newPath);
                OpenFile(newPath);

                SetStatus("New specimen record created from existing: " + inventoryNumber);
            }
            catch (Exception ex)
            {
                // Every failure after the prompt ends here, with the reason and the target folder
                // shown so the user can check where the write was attempted.
                MessageBox.Show(
                    this,
                    "The cloned specimen record could not be created or saved." +
                    Environment.NewLine + Environment.NewLine +
                    "Reason: " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    "Specimens folder:" + Environment.NewLine +
                    _currentRepositoryRoot,
                    "New specimen from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                SetStatus("New specimen from selected failed");
            }
        }

        /// <summary>
        /// Clones the selected site into a new file. The user supplies a setup, whose site name
        /// also becomes the file name; the new record is then indexed, selected and opened like a
        /// cloned specimen.
        /// </summary>
        private void CloneSiteRecord()
        {
            IndexEntry entry = GetSelectedIndexEntry();

            if (entry == null)
            {
                MessageBox.Show(
                    this,
                    "First, select a site from the index.",
                    "New site from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            string sourcePath = GetEntryPath(entry);

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                MessageBox.Show(
                    this,
                    "The source site file could not be found.",
                    "New site from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            try
            {
                sourcePath = Path.GetFullPath(sourcePath);

                Directory.CreateDirectory(_currentRepositoryRoot);

                // The prompt is seeded with the source file name plus " Copy", so "Quarry.json"
                // suggests "Quarry Copy".
                string suggestedName = Path.GetFileNameWithoutExtension(sourcePath) + " Copy";
                SiteSetupDefinition setup = PromptSiteSetup("New site from selected", suggestedName);

                // A null setup means the dialog was dismissed; nothing has been read or written at
                // this point.
                if (setup == null)
                {
                    SetStatus("New site from selected cancelled");
                    return;
                }

                string sourceJson = File.ReadAllText(sourcePath, Encoding.UTF8);
                string clonedJson = SiteRecordSetup.PrepareClonedSiteJson(sourceJson, setup);
                string newPath = BuildUniqueRecordPath(_currentRepositoryRoot, setup.SiteName);

                JsonStore.SaveRawJson(newPath, clonedJson, "Create record from existing");
                UpdateSearchIndexForFile(newPath, clonedJson);

                RefreshIndexList(true);
                SelectIndexItemByPath(newPath);
                OpenFile(newPath);

                SetStatus("New site record created from existing: " + setup.SiteName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The cloned site record could not be created or saved." +
                    Environment.NewLine + Environment.NewLine +
                    "Reason: " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    "Sites folder:" + Environment.NewLine +
                    _currentRepositoryRoot,
                    "New site from selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                SetStatus("New site from selected failed");
            }
        }

        /// <summary>
        /// Deletes every selected record file after one confirmation. Each file is handled
        /// separately, so a failure on one is collected and the rest still go ahead.
        /// </summary>
        private void DeleteSelectedRecords()
        {
            if (!RequireWritableCollection("delete collection records"))
            {
                return;
            }

            // Only on-disk entries with a path are included, already normalized to full paths and
            // deduplicated, so an empty result means nothing deletable is selected.
            List<string> paths = GetSelectedFilePaths();
            if (paths.Count == 0)
            {
                return;
            }

            string message;

            if (paths.Count == 1)
            {
                message = "Delete this record?\n\n" + Path.GetFileName(paths[0]);
            }
            else
            {
                // Lists each file name on its own line below the count, so the user sees exactly
                // what will be removed.
                message = $"Delete these {paths.Count} records?" + "\n\n" +
                     string.Join("\n", paths.Select(path => Path.GetFileName(path)));
            }

            if (MessageBox.Show(this, message, "Delete record", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            int deletedCount = 0;
            var errors = new List<string>();

            foreach (string path in paths)
            {
                try
                {
                    string fullPath = Path.GetFullPath(path);

                    // Open documents are closed and the per-path maps cleared before the file is
                    // touched. All of them are keyed by the full path computed just above, so the
                    // raw path would miss entries.
                    CloseDocumentsForPath(fullPath);

                    _openDocsByPath.Remove(fullPath);
                    _openByPath.Remove(fullPath);

                    _indexInfoByPath.Remove(fullPath);
                    _searchMetaByPath.Remove(fullPath);

                    // A snapshot is taken only when the file still exists. A file already gone is
                    // still counted as deleted once its cache entries are cleared.
                    if (File.Exists(fullPath))
                    {
                        CalteMex.Backup.RecordVersionService.CreateManualSnapshot(fullPath, "Before deletion");
                        File.Delete(fullPath);
                    }

                    MuseumRecordCache.Remove(fullPath);
                    deletedCount++;
                }
                catch (Exception error)
                {
                    errors.Add(Path.GetFileName(path) + ": " + error.Message);
                }
            }

            // The list is refreshed once after the loop, not per file, and the record actions are
            // updated with no current record, since the selection may point at deleted files.
            RefreshIndexList(true);
            UpdateRecordActions(null, true);

            // The summary appears only when something failed; a fully successful run reports
            // through the status bar alone.
            if (errors.Count > 0)
            {
                MessageBox.Show(
                    this,
                    $"Deleted: {deletedCount}\nErrors: {errors.Count}" + "\n\n" + string.Join("\n", errors),
                    "Delete record",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            SetStatus(paths.Count == 1 ? "Record deleted" : $"{deletedCount} record(s) deleted");
        }

        /// <summary>
        /// Counts the selected on-disk entries that have a path. Unlike GetSelectedFilePaths it
        /// does not normalize or deduplicate, so two items pointing at one file count twice.
        /// </summary>
        private int CountSelectedFiles()
        {
            if (_indexList == null || _indexList.IsDisposed)
            {
                return 0;
            }

            int count = 0;

            foreach (ListViewItem item in _indexList.SelectedItems)
            {
                if (!(item.Tag is IndexEntry entry))
                {
                    continue;
                }

                if (entry.Kind != EntryKind.FileOnDisk || string.IsNullOrWhiteSpace(entry.Path))
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Returns full paths of selected on-disk entries, deduplicated without regard to case.
        /// Items without an IndexEntry tag, or of another kind, are skipped. A disposed or missing
        /// list yields an empty list, not null.
        /// </summary>
        private List<string> GetSelectedFilePaths()
        {
            var paths = new List<string>();

            if (_indexList == null || _indexList.IsDisposed)
            {
                return paths;
            }

            foreach (ListViewItem item in _indexList.SelectedItems)
            {
                IndexEntry entry = item.Tag as IndexEntry;

                if (entry == null)
                {
                    continue;
                }

                if (entry.Kind != EntryKind.FileOnDisk || string.IsNullOrWhiteSpace(entry.Path))
                {
                    continue;
                }

                paths.Add(Path.GetFullPath(entry.Path));
            }

            return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Selects and scrolls to the first on-disk item whose full path matches, compared without
        /// regard to case. If none matches, the selection is left unchanged.
        /// </summary>
        private void SelectIndexItemByPath(string path)
        {
            path = Path.GetFullPath(path);

            foreach (ListViewItem item in _indexList.Items)
            {
                if (!(item.Tag is IndexEntry entry))
                {
                    continue;
                }

                if (entry.Kind != EntryKind.FileOnDisk || string.IsNullOrWhiteSpace(entry.Path))
                {
                    continue;
                }

                if (!string.Equals(Path.GetFullPath(entry.Path), path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The suppression flag is raised while the selection changes, and its earlier
                // value is restored rather than reset to false, so a nested caller that had
                // already set it stays suppressed.
                bool previousSuppress = _suppressIndexSelectionOpen;
                _suppressIndexSelectionOpen = true;

                _indexList.BeginUpdate();

                try
                {
                    _indexList.SelectedItems.Clear();

                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();

                    // Returning here still runs the finally block, so EndUpdate and the flag
                    // restore happen for the matched item.
                    return;
                }
                finally
                {
                    _indexList.EndUpdate();
                    _suppressIndexSelectionOpen = previousSuppress;
                }
            }
        }

        /// <summary>
        /// Shows a modal prompt for an inventory number and returns the value held in state.result
        /// when the dialog closes with OK; cancelling or closing otherwise returns null.
        /// initialValue pre-fills the box.
        /// </summary>
        private string PromptInventoryNumber(string title = "New specimen record", string initialValue = null)
        {
            InventoryNumberDialogState state = new InventoryNumberDialogState();

            state.dlg = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Width = 460,
                Height = 190
            };

            try
            {
                HtmlHelpService.SetContext(state.dlg, HelpContextIds.CreatingASpecimenFromASite4020);

                Label label = new Label
                {
                    Left = 14,
                    Top = 14,
                    Width = 410,
                    Height = 44,
                    Text = "Inventory number is required before the specimen record can be created."
                };

                state.txt = new TextBox
                {
                    Left = 14,
                    Top = 64,
                    Width = 410,
                    Text = initialValue ?? string.Empty
                };

                // The OK button has no DialogResult of its own, so whether and with what result
                // the dialog closes on OK depends on state.OnOkClicked.
                Button okButton = new Button
                {
                    Text = "OK",
                    Left = 224,
                    Top = 106,
                    Width = 95,
                    Height = 30
                };

                Button cancelButton = new Button
                {
                    Text = "Cancel",
                    Left = 329,
                    Top = 106,
                    Width = 95,
                    Height = 30,
                    DialogResult = DialogResult.Cancel
                };

                // The result is cleared before showing, so only a value stored during this dialog
                // run can be returned.
                state.result = null;

                okButton.Click += state.OnOkClicked;

                state.dlg.Controls.Add(label);
                state.dlg.Controls.Add(state.txt);
                state.dlg.Controls.Add(okButton);
                state.dlg.Controls.Add(cancelButton);

                // AcceptButton routes Enter through the same click handler as the OK button;
                // Escape maps to Cancel.
                state.dlg.AcceptButton = okButton;
                state.dlg.CancelButton = cancelButton;

                return state.dlg.ShowDialog(this) == DialogResult.OK ? state.result : null;
            }
            finally
            {
                if (state.dlg != null)
                {
                    state.dlg.Dispose();
                }
            }
        }

        /// <summary>
        /// A general required-text prompt with the same layout and closing rules as the inventory
        /// prompt. The caller's emptyMessage is stored on the state object for its OK handler, and
        /// no help topic is attached.
        /// </summary>
        private string PromptText(string title, string prompt, string emptyMessage, string initialValue = null)
        {
            RequiredTextDialogState state = new RequiredTextDialogState();

            state.emptyMessage = emptyMessage;

            state.dlg = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Width = 460,
                Height = 190
            };

            try
            {
                Label label = new Label
                {
                    Left = 14,
                    Top = 14,
                    Width = 410,
                    Height = 44,
                    Text = prompt
                };

                state.txt = new TextBox
                {
                    Left = 14,
                    Top = 64,
                    Width = 410,
                    Text = initialValue ?? string.Empty
                };

                Button okButton = new Button
                {
                    Text = "OK",
                    Left = 224,
                    Top = 106,
                    Width = 95,
                    Height = 30
                };

                Button cancelButton = new Button
                {
                    Text = "Cancel",
                    Left = 329,
                    Top = 106,
                    Width = 95,
                    Height = 30,
                    DialogResult = DialogResult.Cancel
                };

                state.result = null;

                okButton.Click += state.OnOkClicked;

                state.dlg.Controls.Add(label);
                state.dlg.Controls.Add(state.txt);
                state.dlg.Controls.Add(okButton);
                state.dlg.Controls.Add(cancelButton);

                state.dlg.AcceptButton = okButton;
                state.dlg.CancelButton = cancelButton;

                return state.dlg.ShowDialog(this) == DialogResult.OK ? state.result : null;
            }
            finally
            {
                if (state.dlg != null)
                {
                    state.dlg.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the trimmed inventory number into record_identity and returns indented JSON. A
        /// blank number, unparsable text or a non-object root each throws
        /// InvalidOperationException; parse errors are kept as the inner exception.
        /// </summary>
        private static string SetInventoryNumber(string json, string inventoryNumber)
        {
            if (string.IsNullOrWhiteSpace(inventoryNumber))
            {
                throw new InvalidOperationException("Inventory number is required.");
            }

            JsonNode node;

            try
            {
                node = JsonNode.Parse(json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "The specimen JSON is invalid and could not be updated with the Inventory number.",
                    ex);
            }

            JsonObject value = node as JsonObject;

            if (value == null)
            {
                throw new InvalidOperationException("The specimen JSON does not contain a valid root object.");
            }

            // A missing record_identity, or one that is not an object (for example a string), is
            // replaced by a new empty object, so the inventory number always has a place to go.
            JsonObject jsonObject = value["record_identity"] as JsonObject;

            if (jsonObject == null)
            {
                jsonObject = new JsonObject();
                value["record_identity"] = jsonObject;
            }

            jsonObject["inventory_number"] = inventoryNumber.Trim();

            // An existing non-null unique_id is kept; only a missing one or an explicit JSON null
            // gets a fresh GUID.
            if (!jsonObject.ContainsKey("unique_id") || jsonObject["unique_id"] == null)
            {
                jsonObject["unique_id"] = Guid.NewGuid().ToString();
            }

            return value.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Returns a free .json path in the folder, named after the sanitized inventory number. It
        /// tries "base.json", then "base_001.json" up to "base_9999.json"; the 000 format pads to
        /// three digits, so 1000 prints as "1000". If all are taken, a 32-digit GUID suffix is
        /// used.
        /// </summary>
        private static string BuildUniqueSpecimenPath(string folder, string inventoryNumber)
        {
            Directory.CreateDirectory(folder);

            string baseName = SanitizeFileName(inventoryNumber);

            // A number made only of spaces or dots sanitizes to empty, which would give a bare
            // ".json" name, so it is refused here.
            if (string.IsNullOrWhiteSpace(baseName))
            {
                throw new InvalidOperationException("The Inventory number does not produce a valid file name.");
            }

            string candidate = Path.Combine(folder, baseName + ".json");

            if (!File.Exists(candidate))
            {
                return candidate;
            }

            for (int i = 1; i <= 9999; i++)
            {
                string numbered = Path.Combine(folder, $"{baseName}_{i:000}.json");

                if (!File.Exists(numbered))
                {
                    return numbered;
                }
            }

            return Path.Combine(folder, baseName + "_" + Guid.NewGuid().ToString("N") + ".json");
        }

        /// <summary>
        /// Same naming scheme as BuildUniqueSpecimenPath, but keyed by a record name, such as a
        /// site name; only the error message differs.
        /// </summary>
        private static string BuildUniqueRecordPath(string folder, string recordName)
        {
            Directory.CreateDirectory(folder);

            string baseName = SanitizeFileName(recordName);

            if (string.IsNullOrWhiteSpace(baseName))
            {
                throw new InvalidOperationException("The record name does not produce a valid file name.");
            }

            string candidate = Path.Combine(folder, baseName + ".json");

            if (!File.Exists(candidate))
            {
                return candidate;
            }

            for (int i = 1; i <= 9999; i++)
            {
                string numbered = Path.Combine(folder, $"{baseName}_{i:000}.json");

                if (!File.Exists(numbered))
                {
                    return numbered;
                }
            }

            return Path.Combine(folder, baseName + "_" + Guid.NewGuid().ToString("N") + ".json");
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. It then trims outer
        /// spaces and dots and collapses runs of spaces. For example, "  A:B.. " gives "A_B", and
        /// "..." gives an empty string.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);

            foreach (char ch in value.Trim())
            {
                builder.Append(invalidChars.Contains(ch) ? '_' : ch);
            }

            // Leading and trailing dots and spaces are trimmed after replacement, because the
            // replacement itself can leave them at the ends.
            string result = builder.ToString().Trim().Trim('.', ' ');

            // Each pass halves runs of spaces, so the loop repeats until no double space is left;
            // four spaces need two passes.
            while (result.Contains("  "))
            {
                result = result.Replace("  ", " ");
            }

            return result;
        }
    }
}

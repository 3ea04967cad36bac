/*
 * Fills and selects the three profile combos from the active collection's folders, and checks
 * taxonomy files before they are accepted. RefreshProfileControlsFromModel compares
 * CollectionDataPathProvider.Generation with the cached generation and clears both loaded flags
 * when it differs. This makes each guarded loader rebuild its list once per generation, while the
 * drop-down events call the Core loaders directly to rescan every time a list opens. Every reload
 * raises _loadingProfileValues around the combo changes, so selection events caused by the refill
 * are ignored by the handlers. A stored record value missing from the folders is still added to
 * the list and selected, so opening a record does not drop its profile from view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.Distribution;

namespace WinFormsMdiPrototype
{
    public partial class RecordIdentityControl
    {
        #region Configuration loading

        /// <summary>
        /// The cached generation starts at -1, so the first call reloads whenever the provider
        /// reports any other value. Example: the generation moves from 3 to 4 after a collection
        /// switch, so both flags are cleared and both lists are rebuilt on this call.
        /// </summary>
        private void RefreshProfileControlsFromModel()
        {
            long generation = CollectionDataPathProvider.Generation;
            if (_profileCatalogGeneration != generation)
            {
                _profileCatalogGeneration = generation;

                _profileComboValuesLoaded = false;
                _taxonomyComboValuesLoaded = false;
            }

            LoadProfileComboValuesFromCollection();
            LoadTaxonomyProfileValues();
        }

        private void LoadProfileComboValuesFromCollection()
        {
            // Guarded wrapper. The drop-down event calls the Core method directly so that opening
            // the list always rescans.
            if (_profileComboValuesLoaded) return;

            LoadProfileComboValuesFromCollectionCore();
            _profileComboValuesLoaded = true;
        }

        private void LoadProfileComboValuesFromCollectionCore()
        {
            // The earlier flag value is restored, not reset to false, so a call nested inside
            // RefreshEditorUiFromModel leaves that method's flag in place.
            bool previousLoadingState = _loadingProfileValues;
            _loadingProfileValues = true;
            try
            {
                RecordIdentity section = GetSectionOrNull();
                SelectProfileValue(val_DropdownProfile, GetProfileNamesFromCollection(), section?.DropdownProfile, false);
                // The geology combo receives the effective name, so a record holding only a
                // dropdown profile still shows a geology selection.
                SelectProfileValue(
                    val_GeologyProfile,
                    GetGeologyProfileNamesFromCollection(),
                    GetEffectiveGeologyProfileName(section),
                    false);
            }
            finally
            {
                _loadingProfileValues = previousLoadingState;
            }
        }

        private void LoadTaxonomyProfileValues()
        {
            if (_taxonomyComboValuesLoaded) return;

            LoadTaxonomyProfileValuesCore();
            _taxonomyComboValuesLoaded = true;
        }

        private void LoadTaxonomyProfileValuesCore()
        {
            if (val_TaxonomyProfile == null || val_TaxonomyProfile.IsDisposed) return;

            // The on-screen selection wins over the record value, so a rescan triggered by opening
            // the list keeps what the user already picked. The record value is used only when
            // nothing, or the blank item, is selected.
            string preferredPath = GetSelectedTaxonomyPath();
            if (string.IsNullOrWhiteSpace(preferredPath))
            {
                preferredPath = GetSectionOrNull()?.TaxonomyProfile;
            }

            bool previousLoadingState = _loadingProfileValues;
            _loadingProfileValues = true;

            try
            {
                // Cached in a field because path normalization and item display names resolve
                // against it.
                _taxonomyFolder = GetCollectionTaxonomyFolder();
                // Enumerate the current collection's dedicated TaxonomyFolder.
                List<TaxonomyItem> taxonomyFiles = EnumerateTaxonomyJsonFiles(_taxonomyFolder)
                    .Select(path => CreateTaxonomyFileItem(path))
                    .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                val_TaxonomyProfile.BeginUpdate();
                try
                {
                    val_TaxonomyProfile.Items.Clear();
                    // The blank item at index 0 lets the user clear the taxonomy profile, and
                    // SelectTaxonomyProfileValue selects it for empty paths.
                    val_TaxonomyProfile.Items.Add(TaxonomyItem.Empty);

                    foreach (TaxonomyItem item in taxonomyFiles)
                    {
                        val_TaxonomyProfile.Items.Add(item);
                    }
                }
                finally
                {
                    val_TaxonomyProfile.EndUpdate();
                }

                // Selection happens after the refill. A path that is no longer listed is appended
                // as a marked item rather than lost.
                SelectTaxonomyProfileValue(preferredPath);
            }
            finally
            {
                _loadingProfileValues = previousLoadingState;
            }
        }

        private static string GetCollectionTaxonomyFolder()
        {
            return CollectionDataPathProvider.TaxonomyFolder;
        }

        /// <summary>
        /// Resolves the path first. A blank result selects index 0. A listed path, matched ignoring
        /// case, selects that item. Otherwise an item marked as missing is appended and selected.
        /// In every branch _lastValidTaxonomyPath and the tooltip follow the selection.
        /// </summary>
        private void SelectTaxonomyProfileValue(string fullPath)
        {
            if (val_TaxonomyProfile == null || val_TaxonomyProfile.IsDisposed) return;

            string preferredPath = NormalizeSelectedTaxonomyPath(fullPath);
            if (string.IsNullOrWhiteSpace(preferredPath))
            {
                // Index 0 is TaxonomyItem.Empty when the list was filled by
                // LoadTaxonomyProfileValuesCore.
                val_TaxonomyProfile.SelectedIndex = val_TaxonomyProfile.Items.Count > 0 ? 0 : -1;
                _lastValidTaxonomyPath = null;
                SetToolTipControl(components, val_TaxonomyProfile, string.Empty);
                return;
            }

            foreach (object item in val_TaxonomyProfile.Items)
            {
                if (item is TaxonomyItem fileItem &&
                    fileItem.FullPath.Equals(preferredPath, StringComparison.OrdinalIgnoreCase))
                {
                    val_TaxonomyProfile.SelectedItem = fileItem;
                    _lastValidTaxonomyPath = fileItem.FullPath;
                    SetToolTipControl(components, val_TaxonomyProfile, fileItem.FullPath);
                    return;
                }
            }

            TaxonomyItem missingItem = new TaxonomyItem(
                BuildMissingTaxonomyDisplayName(preferredPath),
                preferredPath);
            val_TaxonomyProfile.Items.Add(missingItem);
            val_TaxonomyProfile.SelectedItem = missingItem;
            _lastValidTaxonomyPath = preferredPath;
            SetToolTipControl(components, val_TaxonomyProfile, preferredPath);
        }

        /// <summary>
        /// Returns a full path inside the taxonomy folder, or null. A relative value resolves
        /// against _taxonomyFolder. Example: folder T and "Mammals" gives T\Mammals, or
        /// T\Mammals.json when only that file exists. A value resolving outside the folder, such as
        /// "..\x.json", and any exception both return null.
        /// </summary>
        private string NormalizeSelectedTaxonomyPath(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(_taxonomyFolder))
            {
                return null;
            }

            // Strips outer quotes so a pasted quoted path still resolves.
            string trimmed = candidate.Trim().Trim('"');
            try
            {
                string resolved = Path.IsPathFullyQualified(trimmed)
                    ? Path.GetFullPath(trimmed)
                    : Path.GetFullPath(Path.Combine(_taxonomyFolder, trimmed));
                // A site or a new specimen stores the profile name without ".json", as the
                // collection setup writes it.
                if (!File.Exists(resolved) && File.Exists(resolved + ".json"))
                    resolved += ".json";

                return CollectionDataPathProvider.IsWithinFolder(resolved, _taxonomyFolder)
                    ? resolved
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Because enumeration recurses, items are shown relative to the folder, for example
        /// "Fossils\Mammals.json" for a file in a subfolder. The method falls back to the bare file
        /// name when the relative path climbs out of the folder or stays fully qualified, as on
        /// another drive.
        /// </summary>
        private static string GetTaxonomyDisplayPath(string fullPath, string taxonomyFolder)
        {
            if (!string.IsNullOrWhiteSpace(taxonomyFolder))
            {
                try
                {
                    string relativePath = Path.GetRelativePath(taxonomyFolder, fullPath);
                    if (!relativePath.Equals("..", StringComparison.Ordinal)
                        && !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                        && !Path.IsPathFullyQualified(relativePath))
                    {
                        return relativePath;
                    }
                }
                catch
                {
                    // File name fallback below is sufficient for display.
                }
            }

            return Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Builds the label for a stored path that was not among the enumerated items. The suffix
        /// depends only on whether the file exists.
        /// </summary>
        private static string BuildMissingTaxonomyDisplayName(string fullPath)
        {
            string fileName;
            try
            {
                fileName = Path.GetFileName(fullPath);
            }
            catch
            {
                fileName = fullPath;
            }

            // An empty file name, as for a path ending in a separator, falls back to the whole
            // path.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = fullPath;
            }

            if (!File.Exists(fullPath))
            {
                return fileName + " (not found)";
            }

            return fileName + " (outside TaxonomyFolder)";
        }

        /// <summary>
        /// Returns null for no selection and for the blank item, whose FullPath is empty.
        /// </summary>
        private string GetSelectedTaxonomyPath()
        {
            TaxonomyItem? selected = val_TaxonomyProfile.SelectedItem as TaxonomyItem;
            if (selected == null || string.IsNullOrWhiteSpace(selected.FullPath))
            {
                return null;
            }

            return selected.FullPath;
        }

        #endregion Configuration loading

        #region Profile value merge

        /// <summary>
        /// Returns a trimmed name, or null when the section is null or both values are blank.
        /// </summary>
        private static string GetEffectiveGeologyProfileName(RecordIdentity section)
        {
            // Prefer an explicit geology profile and fall back to the
            // DropdownProfile value.
            if (!string.IsNullOrWhiteSpace(section?.GeologyProfile))
            {
                return section.GeologyProfile.Trim();
            }

            if (!string.IsNullOrWhiteSpace(section?.DropdownProfile))
            {
                return section.DropdownProfile.Trim();
            }

            return null;
        }

        /// <summary>
        /// Drops blank names, trims, removes duplicates ignoring case and sorts, then adds the
        /// preferred value if it is absent and sorts again. Example: items "b", "B ", " a" with
        /// preferred "c" become "b", "a" after trimming and deduplication, then "a", "b", and
        /// finally "a", "b", "c".
        /// </summary>
        private static void SelectProfileValue(ComboBox comboBox, IEnumerable<string> items, string preferredValue, bool allowBlank)
        {
            if (comboBox == null || comboBox.IsDisposed) return;

            string preferred = (preferredValue ?? string.Empty).Trim();

            // Always include the existing record value. This prevents a saved
            // value from silently disappearing from the editor when it is not
            // currently present in the profile table.
            List<string> mergedItems = items
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!string.IsNullOrWhiteSpace(preferred) &&
                !mergedItems.Any(item => item.Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            {
                mergedItems.Add(preferred);
                mergedItems = mergedItems
                    .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Items are replaced between BeginUpdate and EndUpdate; the finally block ensures
            // EndUpdate runs even if adding an item throws.
            comboBox.BeginUpdate();
            try
            {
                comboBox.Items.Clear();

                foreach (string item in mergedItems)
                {
                    comboBox.Items.Add(item);
                }
            }
            finally
            {
                comboBox.EndUpdate();
            }

            // The preferred value is already merged, so the overload finds it by index. allowBlank
            // matters only when preferred is empty.
            SelectProfileValue(comboBox, preferred, allowBlank);
        }

        /// <summary>
        /// Matches items by their ToString text, ignoring case. A non-blank value with no match is
        /// appended and selected. A blank value selects index 0 when allowBlank is set and there
        /// are items, and otherwise clears the selection to -1. Every call in this control passes
        /// false.
        /// </summary>
        private static void SelectProfileValue(ComboBox comboBox, string preferredValue, bool allowBlank)
        {
            if (comboBox == null || comboBox.IsDisposed) return;

            string preferred = (preferredValue ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    string existingItem = comboBox.Items[i]?.ToString() ?? string.Empty;
                    if (existingItem.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }

                // If the stored value is not present in the profile, select it
                // without regenerating the profile list. This avoids wiping out
                // user data when a record refers to an older/custom vocabulary.
                comboBox.Items.Add(preferred);
                comboBox.SelectedIndex = comboBox.Items.Count - 1;
                return;
            }

            comboBox.SelectedIndex = allowBlank && comboBox.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Yields file names without extensions from the top level of each existing dropdown
        /// folder. Each listing is materialized inside the try, so a listing error skips that
        /// folder instead of breaking the sequence partway through. Names repeated across folders
        /// are removed later by SelectProfileValue.
        /// </summary>
        private static IEnumerable<string> GetProfileNamesFromCollection()
        {
            foreach (string dropdownFolder in EnumerateExistingDirectories(GetDropdownFolderCandidates()))
            {
                IEnumerable<string> profilePaths;
                try
                {
                    profilePaths = Directory.EnumerateFiles(dropdownFolder, "*.*", SearchOption.TopDirectoryOnly).ToList();
                }
                catch
                {
                    continue;
                }

                foreach (string profilePath in profilePaths)
                {
                    if (!IsCandidateProfileFile(profilePath))
                    {
                        continue;
                    }

                    string profileName = Path.GetFileNameWithoutExtension(profilePath);
                    if (string.IsNullOrWhiteSpace(profileName))
                    {
                        continue;
                    }

                    yield return profileName.Trim();
                }
            }
        }
        /// <summary>
        /// Geology profile names are the .json files directly in the geology folder. A missing
        /// folder or a listing error yields nothing.
        /// </summary>
        private static IEnumerable<string> GetGeologyProfileNamesFromCollection()
        {
            string geologyFolder = CollectionDataPathProvider.GeologyFolder;
            if (string.IsNullOrWhiteSpace(geologyFolder) || !Directory.Exists(geologyFolder))
            {
                yield break;
            }

            IEnumerable<string> profilePaths;
            try
            {
                profilePaths = Directory.EnumerateFiles(geologyFolder, "*.json", SearchOption.TopDirectoryOnly).ToList();
            }
            catch
            {
                yield break;
            }

            foreach (string profilePath in profilePaths)
            {
                string profileName = Path.GetFileNameWithoutExtension(profilePath);
                if (string.IsNullOrWhiteSpace(profileName))
                {
                    continue;
                }

                yield return profileName.Trim();
            }
        }

        #endregion Profile value merge

        #region Taxonomy JSON file loading

        /// <summary>
        /// Accepts a file only when it lies in the collection's taxonomy folder, exists, parses
        /// with trailing commas and comments allowed, has an object root, and holds an array for
        /// each of the seven ranks. On failure errorMessage carries text suitable for the warning
        /// box.
        /// </summary>
        private static bool TryValidateTaxonomyFileForEditor(string fullPath, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(fullPath) ||
                !CollectionDataPathProvider.IsWithinTaxonomyFolder(fullPath) ||
                !File.Exists(fullPath))
            {
                errorMessage = "The selected taxonomy JSON file is not available in the active collection.";
                return false;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(
                    File.ReadAllText(fullPath),
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    });
                JsonElement root = document.RootElement;
                // An array root is reported as the old rank-array layout.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    errorMessage = "The selected file uses the old rank-array format. " +
                                   "Select a unified taxonomy JSON file whose root is an object.";
                    return false;
                }

                string[] requiredLists =
                {
                    "Kingdoms", "Phyla", "Classes", "Orders", "Families", "Genera", "Species"
                };
                foreach (string property in requiredLists)
                {
                    // Rank names are matched ignoring case. Checking stops at the first missing or
                    // non-array rank, so only one problem is reported at a time.
                    if (!TryGetTaxonomyProperty(document.RootElement, property, out JsonElement element) ||
                        element.ValueKind != JsonValueKind.Array)
                    {
                        errorMessage = $"The selected file is missing the required '{property}' array.";
                        return false;
                    }
                }

                return true;
            }
            catch (JsonException exception)
            {
                errorMessage = "The selected taxonomy file contains invalid JSON." + Environment.NewLine + Environment.NewLine + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                errorMessage = "The selected taxonomy file could not be read." + Environment.NewLine + Environment.NewLine + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Linear scan of the root object. The first case-insensitive match wins, so with both
        /// "Genera" and "genera" present, the earlier property is used.
        /// </summary>
        private static bool TryGetTaxonomyProperty(JsonElement root, string propertyName, out JsonElement element)
        {
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    element = property.Value;
                    return true;
                }
            }

            element = default;
            return false;
        }

        #endregion Taxonomy JSON file loading

        #region Collection locator

        /// <summary>
        /// Keeps existing files that do not start with "~", are not hidden, and have a .json,
        /// .jsonc or .txt extension or none at all. Any exception counts as not a candidate.
        /// </summary>
        private static bool IsCandidateProfileFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return false;
                }

                string fileName = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return false;
                }

                // Skip temporary and hidden files.
                if (fileName.StartsWith("~", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                FileInfo info = new FileInfo(path);
                if ((info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return false;
                }

                string extension = Path.GetExtension(path);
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
        /// Recurses into subfolders, matches "*.json" ignoring case, and skips hidden or system
        /// files and folders it cannot access. Each path is normalized with GetFullPath so it
        /// compares equal to normalized stored paths. A path that fails normalization is dropped,
        /// and a failure while setting up enumeration yields nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateTaxonomyJsonFiles(string taxonomyFolder)
        {
            if (string.IsNullOrWhiteSpace(taxonomyFolder) || !Directory.Exists(taxonomyFolder))
            {
                yield break;
            }

            IEnumerable<string> taxonomyPaths;
            try
            {
                EnumerationOptions options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    MatchCasing = MatchCasing.CaseInsensitive,
                    ReturnSpecialDirectories = false,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
                };

                taxonomyPaths = Directory.EnumerateFiles(taxonomyFolder, "*.json", options);
            }
            catch
            {
                yield break;
            }

            foreach (string taxonomyPath in taxonomyPaths)
            {
                string normalized;
                try
                {
                    normalized = Path.GetFullPath(taxonomyPath);
                }
                catch
                {
                    continue;
                }

                yield return normalized;
            }
        }

        #endregion Collection locator
    }
}

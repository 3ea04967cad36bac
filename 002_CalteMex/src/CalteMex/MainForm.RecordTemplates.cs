/*
 * Builds and rewrites specimen record JSON, and sends the entries selected in the index list to
 * open, print and reindex actions. New records come from a fixed template. Duplicates reset their
 * identity fields and strip thumbnails. Specimens made from a Site deep-copy the site's geology,
 * provenance and references sections along with its profile selection. File names are made unique
 * by trying a base name, then numbered suffixes, then a GUID. After a file changes,
 * UpdateSearchIndexForFile refreshes the per-path index info, search metadata and full-text index.
 * RefreshIndexList then rebuilds the list from _indexInfoByPath and restores the prior selection
 * by path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Labels;
using CalteMex.Licensing;
using CalteMex.SpecimenStructures;
using CalteMex.Storage;
using CalteMex.Stratigraphy;
using WinFormsMdiPrototype;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Builds the base name from local time down to the second, so two records created in the
        /// same second collide and fall through to the numbered loop.
        /// </summary>
        private static string CreateUniqueRecordPath(string folder)
        {
            var uniqueStamp = "NEW_RECORD_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var firstPath = Path.Combine(folder, uniqueStamp + ".json");

            if (!File.Exists(firstPath))
                return firstPath;

            // The 000 format pads to three digits only, so the names run _001 … _999, then _1000 …
            // _9999. Only existence is checked here; no file is created.
            for (var i = 1; i <= 9999; i++)
            {
                var p = Path.Combine(folder, $"{uniqueStamp}_{i:000}.json");
                if (!File.Exists(p))
                    return p;
            }

            // Reached only if all 9999 numbered names exist. The "N" format gives 32 hex digits
            // without hyphens.
            return Path.Combine(folder, "NEW_RECORD_" + Guid.NewGuid().ToString("N") + ".json");
        }

        /// <summary>
        /// Names a copy after its source, for example "A12.json" gives "A12_COPY.json", then
        /// "A12_COPY_001.json". A blank stem falls back to "CLONED_RECORD".
        /// </summary>
        private static string CreateClonedRecordPath(string folder, string sourcePath)
        {
            var sourceStem = Path.GetFileNameWithoutExtension(sourcePath);
            var baseName = string.IsNullOrWhiteSpace(sourceStem)
                ? "CLONED_RECORD"
                : sourceStem + "_COPY";

            var firstPath = Path.Combine(folder, baseName + ".json");
            if (!File.Exists(firstPath))
                return firstPath;

            for (var i = 1; i <= 9999; i++)
            {
                var p = Path.Combine(folder, $"{baseName}_{i:000}.json");
                if (!File.Exists(p))
                    return p;
            }

            return Path.Combine(folder, "CLONED_RECORD_" + Guid.NewGuid().ToString("N") + ".json");
        }

        /// <summary>
        /// Each call yields a fresh unique_id, so two templates are never identical. Identity and
        /// taxonomy fields start as empty strings and the other sections as empty objects.
        /// </summary>
        internal static string BuildNewRecordTemplate()
        {
            var root = new JsonObject
            {
                ["record_identity"] = new JsonObject
                {
                    ["record_title"] = "\U0001F3DB\uFE0F MUSEUM RECORD — PALEONTOLOGICAL SPECIMEN (COLLECTION)",
                    ["inventory_number"] = "",
                    ["designation"] = "",
                    ["summary_display_label_short"] = "",
                    ["dropdown_profile"] = "",
                    ["geology_profile"] = "",
                    ["taxonomy_profile"] = "",
                    ["unique_id"] = Guid.NewGuid().ToString()
                },

                ["source_and_assets"] = new JsonObject(),

                ["taxonomy_and_identification"] = new JsonObject
                {
                    ["scientific_classification"] = new JsonObject
                    {
                        ["kingdom"] = "",
                        ["phylum"] = "",
                        ["class"] = "",
                        ["order"] = "",
                        ["family"] = "",
                        ["genus"] = "",
                        ["species"] = ""
                    }
                },

                ["geology_and_context"] = new JsonObject(),
                ["provenance"] = new JsonObject(),
                ["references_section"] = new JsonObject()
            };

            return root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// A key that is missing or holds a non-object value (for example a string) is replaced by
        /// a new empty object, and the old value is discarded.
        /// </summary>
        private static JsonObject GetOrAddObject(JsonObject parent, string key)
        {
            if (parent[key] is JsonObject obj) return obj;
            obj = new JsonObject();
            parent[key] = obj;
            return obj;
        }

        /// <summary>
        /// Resolves a display string recursively. A plain value is read as a string; a number makes
        /// GetValue&lt;string&gt; throw, so its raw JSON text is used instead (42 gives "42"). For
        /// an object, the keys are tried in the listed order and the first non-blank result wins,
        /// including results from nested objects. After that, Fields.Label is tried. Arrays and
        /// objects with no match return null.
        /// </summary>
        private static string ReadLabelText(JsonNode n)
        {
            if (n == null) return null;
            if (n is JsonValue v)
            {
                try { return v.GetValue<string>(); }
                catch { return v.ToJsonString().Trim('"'); }
            }
            if (n is JsonObject o)
            {
                foreach (var k in new[] { "Label", "label", "Name", "name", "Value", "value", "Id", "id" })
                {
                    var r = ReadLabelText(o[k]);
                    if (!string.IsNullOrWhiteSpace(r)) return r;
                }
                if (o["Fields"] is JsonObject f)
                {
                    // The `??` falls back to lowercase "label" only when "Label" yields null, not
                    // when it yields a blank string.
                    var v2 = ReadLabelText(f["Label"]) ?? ReadLabelText(f["label"]);
                    if (!string.IsNullOrWhiteSpace(v2)) return v2;
                }
            }
            return null;
        }

        /// <summary>
        /// The path is normalized so that every dictionary and index key matches the form used
        /// elsewhere. The structure cache is invalidated and the stale info entry removed before
        /// RefreshIndexInfo rebuilds it from the given text.
        /// </summary>
        private void UpdateSearchIndexForFile(string filePath, string json)
        {
            var full = Path.GetFullPath(filePath);
            SpecimenStructureService.Invalidate();
            _indexInfoByPath.Remove(full);
            RefreshIndexInfo(full, json);

            try
            {
                // If parsing fails, _searchMetaByPath keeps whatever entry it already held for
                // this path.
                var meta = CalteMex.Search.FossilSearchMeta.FromJson(filePath, json);
                _searchMetaByPath[full] = meta;
            }
            catch
            {
                // Keep the file text in the active full-text index even if
                // the display metadata cannot be parsed for this document.
            }

            _searchIndex.AddOrUpdateDocument(full, json);
        }

        /// <summary>
        /// Runs the work synchronously on the UI thread behind a modeless, owned "Please wait" box.
        /// Any exception from the work propagates to the caller after the cursor is reset and the
        /// box is closed and disposed.
        /// </summary>
        private T RunWithWaitDialog<T>(string message, Func<T> work)
        {
            var dlg = new Form
            {
                Text = "Please wait",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Width = 420,
                Height = 120,
                TopMost = false
            };

            try
            {
                var lblMsg = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = message,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                    Padding = new Padding(20)
                };

                dlg.Controls.Add(lblMsg);

                try
                {
                    // Wait cursor while work runs.
                    UseWaitCursor = true;
                    Cursor.Current = Cursors.WaitCursor;
                    dlg.Show(this);
                    // The message loop is not pumped while the work runs, so the box is painted
                    // now or it would appear blank.
                    dlg.Refresh();
                    dlg.Update();

                    return work();
                }
                finally
                {
                    UseWaitCursor = false;
                    Cursor.Current = Cursors.Default;
                    // The box is closed here and disposed by the outer finally, whether the work
                    // returned or threw.
                    if (!dlg.IsDisposed)
                        dlg.Close();
                }
            }
            finally
            {
                dlg?.Dispose();
            }
        }


        /// <summary>
        /// Posts FocusIndexList so it runs after the current message finishes. Nothing is posted
        /// while the list is missing, disposed or disabled.
        /// </summary>
        private void ScheduleIndexRefresh()
        {
            if (_indexList == null || _indexList.IsDisposed) return;
            if (!_indexList.Enabled) return;
            BeginInvoke(new Action(FocusIndexList));
        }

        // ---------------------------------------------------------------------
        // JSON helpers: clone an existing specimen JSON (clean slate + optional copy of some subtrees).
        // ---------------------------------------------------------------------

        private static string DuplicateSpecimenJson(string sourceJson)
        {
            // A parse failure is rethrown as an InvalidOperationException with a fixed message,
            // and the parser's own exception is dropped.
            JsonNode root;

            try
            {
                root = JsonNode.Parse(sourceJson);
            }
            catch
            {
                throw new InvalidOperationException("The source JSON is invalid.");
            }

            if (root is not JsonObject obj)
                throw new InvalidOperationException("The source JSON does not contain a valid root object.");

            // Identity is reset only when record_identity is an object; otherwise the copy keeps
            // whatever is there.
            if (obj["record_identity"] is JsonObject ident)
            {
                ident["inventory_number"] = "";
                ident["unique_id"] = Guid.NewGuid().ToString();

                var designationNode = ident["designation"];
                if (designationNode != null)
                {
                    // A blank designation stays as it is. "Ammonite A" becomes "Ammonite A
                    // (copy)". A designation that is not a string makes GetValue throw, and that
                    // exception leaves this method.
                    var designation = designationNode.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(designation))
                        ident["designation"] = designation + " (copy)";
                }

                var summaryNode = ident["summary_display_label_short"];
                if (summaryNode != null)
                {
                    var summary = summaryNode.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(summary))
                        ident["summary_display_label_short"] = summary + " (copy)";
                }
            }
            // Passing true also strips thumbnails from the specimen's own images and drawing, not
            // only from the geology and provenance entries.
            RemoveMediaReferences(obj, removeSpecimenMedia: true);
            return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        // ---------------------------------------------------------------------
        // New specimen inheritance:
        // The Site provides the carried-forward context and the active setup
        // profiles for the new specimen.
        // ---------------------------------------------------------------------
        private static string CreateSpecimenFromSite(string specimenJson, string siteJson)
        {
            JsonNode specimenRoot;
            JsonNode siteRoot;

            // Either document failing to parse gives the same message, so the caller cannot tell
            // which one was bad.
            try
            {
                specimenRoot = JsonNode.Parse(specimenJson);
                siteRoot = JsonNode.Parse(siteJson);
            }
            catch
            {
                throw new InvalidOperationException("The JSON of the specimen or site is invalid.");
            }

            if (specimenRoot is not JsonObject specimenObj)
                throw new InvalidOperationException("The JSON for the new specimen is invalid.");

            if (siteRoot is not JsonObject siteObj)
                throw new InvalidOperationException("The site's JSON is invalid.");

            // The new specimen's dropdown, geology and taxonomy profiles are all taken from the
            // site.
            var profileSelection = SiteRecordSetup.ReadProfileSelection(siteObj);

            // Each present site section replaces the specimen's section as a whole. A section the
            // site lacks leaves the specimen's own untouched.
            CopyMemberIfPresent(siteObj, specimenObj, "geology_and_context");
            CopyMemberIfPresent(siteObj, specimenObj, "provenance");
            CopyMemberIfPresent(siteObj, specimenObj, "references_section");

            // Passing false keeps the specimen's images and drawing, and strips thumbnails only
            // from the copied geology and provenance entries.
            RemoveMediaReferences(specimenObj, removeSpecimenMedia: false);

            // Also covers a record_identity that exists but is not an object; it is replaced.
            if (specimenObj["record_identity"] is not JsonObject ident)
            {
                ident = new JsonObject();
                specimenObj["record_identity"] = ident;
            }

            // Identity is rewritten as for a brand-new record. Only the profile fields carry site
            // values, and unique_id is freshly generated.
            ident["record_title"] = "\U0001F3DB\uFE0F MUSEUM RECORD — PALEONTOLOGICAL SPECIMEN (COLLECTION)";
            ident["inventory_number"] = "";
            ident["designation"] = "";
            ident["summary_display_label_short"] = "";
            ident["dropdown_profile"] = profileSelection.DropdownProfile;
            ident["geology_profile"] = profileSelection.GeologyProfile;
            ident["taxonomy_profile"] = profileSelection.TaxonomyProfile;
            ident["unique_id"] = Guid.NewGuid().ToString();

            // Taxonomy ranks are blanked only when both levels exist as objects. Other keys under
            // taxonomy_and_identification are kept.
            if (specimenObj["taxonomy_and_identification"] is JsonObject taxSection
                && taxSection["scientific_classification"] is JsonObject taxonomy)
            {
                taxonomy["kingdom"] = "";
                taxonomy["phylum"] = "";
                taxonomy["class"] = "";
                taxonomy["order"] = "";
                taxonomy["family"] = "";
                taxonomy["genus"] = "";
                taxonomy["species"] = "";
            }

            return specimenObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Re-applies a site's sections and profiles to an existing specimen. Unlike
        /// CreateSpecimenFromSite, it leaves the title, inventory number, designation, summary,
        /// unique_id and taxonomy as they are.
        /// </summary>
        internal static string ApplySiteProfilesToSpecimen(string specimenJson, string siteJson)
        {
            JsonNode specimenRoot;
            JsonNode siteRoot;

            try
            {
                specimenRoot = JsonNode.Parse(specimenJson);
                siteRoot = JsonNode.Parse(siteJson);
            }
            catch
            {
                throw new InvalidOperationException("The JSON of the specimen or site is invalid.");
            }

            if (specimenRoot is not JsonObject specimenObj)
                throw new InvalidOperationException("The specimen JSON is invalid.");

            if (siteRoot is not JsonObject siteObj)
                throw new InvalidOperationException("The site's JSON is invalid.");

            var profileSelection = SiteRecordSetup.ReadProfileSelection(siteObj);

            CopyMemberIfPresent(siteObj, specimenObj, "geology_and_context");
            CopyMemberIfPresent(siteObj, specimenObj, "provenance");
            CopyMemberIfPresent(siteObj, specimenObj, "references_section");

            RemoveMediaReferences(specimenObj, removeSpecimenMedia: false);

            var ident = GetOrAddObject(specimenObj, "record_identity");
            ident["dropdown_profile"] = profileSelection.DropdownProfile;
            ident["geology_profile"] = profileSelection.GeologyProfile;
            ident["taxonomy_profile"] = profileSelection.TaxonomyProfile;

            return specimenObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Each lookup uses `as` casts, so a missing or non-object section gives null rather than
        /// throwing here; that null is then handed to RemoveThumbnailField.
        /// </summary>
        private static void RemoveMediaReferences(JsonObject obj, bool removeSpecimenMedia)
        {
            if (removeSpecimenMedia)
            {
                // images may be an array or a single object. Array items that are not objects are
                // passed on as null.
                var imagesNode = (obj["source_and_assets"] as JsonObject)?["images"];
                if (imagesNode is JsonArray imagesArray)
                {
                    foreach (var item in imagesArray)
                    {
                        RemoveThumbnailField(item as JsonObject);
                    }
                }
                else
                {
                    RemoveThumbnailField(imagesNode as JsonObject);
                }

                RemoveThumbnailField(obj["drawing"] as JsonObject);
            }

            RemoveThumbnailField(
                (obj["geology_and_context"] as JsonObject)?["formation_drawing"] as JsonObject);

            // Macrostrat maps never carry a copied preview image into a new
            // specimen record.
            var macrostratMap =
                (obj["geology_and_context"] as JsonObject)?["macrostrat_map"] as JsonObject;
            RemoveThumbnailField(macrostratMap);
            // preview_image is kept as a key with a JSON null value rather than removed.
            if (macrostratMap != null)
                macrostratMap["preview_image"] = null;

            RemoveThumbnailField(
                (obj["provenance"] as JsonObject)?["gps_coordinates"] as JsonObject);
        }

        /// <summary>
        /// A key that is absent or holds JSON null is skipped, leaving the target's value in place.
        /// </summary>
        private static void CopyMemberIfPresent(JsonObject source, JsonObject target, string key)
        {
            if (source[key] == null)
                return;

            // DeepClone is required because a System.Text.Json node can have only one parent;
            // inserting the site's node itself would throw.
            target[key] = source[key]!.DeepClone();
        }



    /// <summary>
    /// Opened with selectionMode false, so the catalogue is browse-only. Any exception is shown to
    /// the user instead of propagating.
    /// </summary>
    private void OpenAverySheetCatalogue()
    {
        try
        {
            using var form = new AverySheetCatalogueForm(selectionMode: false);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Label Library / Avery Catalogue", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The feature gate is checked before the mode check. Unlike PrintSpecimenLabels, an empty path
    /// list is passed on without a message here.
    /// </summary>
    private void PrintQrStickers()
    {
        if (!RequireFeature(CalteMexFeature.QrBarcodeTracking)) return;

        if (_currentKind != CollectionKind.Specimens)
        {
            MessageBox.Show(this, "QR specimen stickers are available in Specimens mode only.", "Print QR Stickers", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var paths = new List<string>();
        foreach (ListViewItem item in _indexList.SelectedItems)
        {
            if (item.Tag is not IndexEntry tag) continue;
            var raw = GetEntryPath(tag);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                // Relative entry paths are resolved against the current repository root. Bad paths
                // and missing files are skipped silently, and duplicates are dropped
                // case-insensitively.
                var full = Path.IsPathRooted(raw) ? raw : Path.Combine(_currentRepositoryRoot, raw);
                full = Path.GetFullPath(full);
                if (File.Exists(full) && !paths.Any(p => p.Equals(full, StringComparison.OrdinalIgnoreCase)))
                    paths.Add(full);
            }
            catch { }
        }
        PrintQrStickers(paths, this);
    }

    /// <summary>
    /// No feature gate applies here. Path collection matches PrintQrStickers.
    /// </summary>
    private void PrintSpecimenLabels()
    {
        if (_currentKind != CollectionKind.Specimens)
        {
            MessageBox.Show(this, "Specimen labels are available in Specimens mode only.", "Print specimen labels", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var paths = new List<string>();
        foreach (ListViewItem item in _indexList.SelectedItems)
        {
            if (item.Tag is not IndexEntry tag) continue;
            var raw = GetEntryPath(tag);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                var full = Path.IsPathRooted(raw) ? raw : Path.Combine(_currentRepositoryRoot, raw);
                full = Path.GetFullPath(full);
                if (File.Exists(full) && !paths.Any(p => p.Equals(full, StringComparison.OrdinalIgnoreCase)))
                    paths.Add(full);
            }
            catch { }
        }

        if (paths.Count == 0)
        {
            MessageBox.Show(this, "Select one or more specimen records first.", "Print specimen labels", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // With no active collection, the name, code and institution are all passed as null.
        var activeCollection = _collectionContext.ActiveCollection;
        using var dialog = new SpecimenLabelPrintForm(
            paths,
            activeCollection?.DisplayName,
            activeCollection?.CollectionCode,
            activeCollection?.Institution);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// An open window is only brought forward, and a file entry is opened as JSON. Any other entry
    /// kind does nothing.
    /// </summary>
    private void OpenSelectedItem()
    {
        var tag = GetSelectedIndexEntry();
        if (tag == null) return;

        if (tag.Kind == EntryKind.OpenDoc && tag.Child != null)
        {
            tag.Child.Activate();
            return;
        }

        if (tag.Kind == EntryKind.FileOnDisk &&
            !string.IsNullOrWhiteSpace(tag.Path))
        {
            OpenJsonFile(tag.Path);
        }
    }

    /// <summary>
    /// The current selection is remembered by full path so it can be re-selected after the list is
    /// rebuilt.
    /// </summary>
    private void RefreshIndexList(bool sortNewestFirst = true)
    {
        string selectedWindowsSpecimenPath = null;
        if (_indexList.SelectedItems.Count > 0
            && _indexList.SelectedItems[0].Tag is IndexEntry selectedSpecimen
            && selectedSpecimen.Kind == EntryKind.FileOnDisk
            && !string.IsNullOrWhiteSpace(selectedSpecimen.Path))
        {
            selectedWindowsSpecimenPath = Path.GetFullPath(selectedSpecimen.Path);
        }

        var criteria = (_indexFilter.Text ?? "").Trim();

        // Entries are kept when they match the current kind, belong to the linked project, and
        // contain the filter text case-insensitively. For example, "ammon" matches a blob
        // containing "Ammonite".
        var items = _indexInfoByPath.Select(kv => kv.Value)
            .Where(x => x.Kind == _currentKind && LinkedCollectionFileOwnership.IsFileInLinkedProject(x.Path, _collectionContext))
            .Where(x =>
                criteria.Length == 0 ||
                (x.SearchBlob?.IndexOf(criteria, StringComparison.OrdinalIgnoreCase) >= 0))
            .ToList();

        // When false, items keep the dictionary's enumeration order.
        if (sortNewestFirst)
            items.Sort(CompareEntries);

        RebuildStructureIndexCounts();

        // Suppression stops Items.Clear and the re-selection below from opening records. The
        // previous value is restored in finally so that an outer caller's setting survives.
        var wasInternalSelectionChange = _suppressIndexSelectionOpen;
        _suppressIndexSelectionOpen = true;
        _indexList.BeginUpdate();

        try
        {
            _indexList.Items.Clear();

            foreach (var it in items)
            {
                var path = it.Path;

                var lvi = CreateIndexItem(it);

                _indexList.Items.Add(lvi);

                // The match works only when the stored info paths are full paths, since the
                // remembered path was normalized.
                if (selectedWindowsSpecimenPath != null &&
                    string.Equals(path, selectedWindowsSpecimenPath, StringComparison.OrdinalIgnoreCase))
                {
                    lvi.Selected = true;
                    lvi.Focused = true;
                }
            }
        }
        finally
        {
            _indexList.EndUpdate();
            _suppressIndexSelectionOpen = wasInternalSelectionChange;
        }
    }

    /// <summary>
    /// Selection and focus are saved first and re-applied after the text and tag are replaced.
    /// </summary>
    private void UpdateIndexItem(ListViewItem lvi, IndexInfo info)
    {
        var selected = lvi.Selected;
        var focused = lvi.Focused;

        lvi.Text = info.DisplayLine1 ?? string.Empty;

        // Pads to three sub-items so that index 2 exists before it is written.
        while (lvi.SubItems.Count < 3)
            lvi.SubItems.Add(string.Empty);

        lvi.SubItems[1].Text = info.DisplayLine2 ?? string.Empty;
        lvi.SubItems[2].Text = info.FileName ?? string.Empty;

        lvi.Tag = new IndexEntry { Kind = EntryKind.FileOnDisk, Path = info.Path };
        ApplyStructureIndicators(lvi, info);

        lvi.Selected = selected;
        lvi.Focused = focused;
    }

    /// <summary>
    /// Same routing as OpenSelectedItem, but file entries go through OpenFile and activation is
    /// reported in the status bar.
    /// </summary>
    private void ActivateSelectedItem()
    {
        var tag = GetSelectedIndexEntry();
        if (tag == null) return;

        if (tag.Kind == EntryKind.OpenDoc && tag.Child != null)
        {
            tag.Child.Activate();
            SetStatus("Actif: " + tag.Child.Text);
            return;
        }

        if (tag.Kind == EntryKind.FileOnDisk &&
            !string.IsNullOrWhiteSpace(tag.Path))
        {
            OpenFile(tag.Path);
        }
    }

    private void OpenJsonFile(string path)
    {
        try
        {
            // Normalized so the path works as a key in _openDocsByPath.
            path = Path.GetFullPath(path);

            // If already open, just activate (do not reload).
            if (_openDocsByPath.TryGetValue(path, out var existingDoc) && existingDoc != null && !existingDoc.IsDisposed)
            {
                existingDoc.Activate();
                SetStatus("Already open: " + Path.GetFileName(path));
                return;
            }

            var json = SharedJsonFileStore.ReadText(path);

            var doc = OpenDocumentChild(Path.GetFileName(path), json, path);

            _openDocsByPath[path] = doc;
            RefreshIndexInfo(path, json);
            SetStatus("JSON open: " + Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Opening JSON error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Failed opening JSON");
        }
    }

    /// <summary>
    /// Returns silently when the file is missing. Unlike OpenJsonFile, it tracks windows in
    /// _openByPath.
    /// </summary>
    public void OpenSpecimenRecordFromFeature(string filePath, bool refreshIndex = false, bool reloadIfOpen = true)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

        try
        {
            filePath = Path.GetFullPath(filePath);

            // Reindexes from disk first. The list is rebuilt and the record re-selected only in
            // Specimens mode.
            if (refreshIndex)
            {
                var updatedJson = SharedJsonFileStore.ReadText(filePath);
                UpdateSearchIndexForFile(filePath, updatedJson);
                if (_currentKind == CollectionKind.Specimens)
                {
                    RefreshIndexList(true);
                    SelectIndexItemByPath(filePath);
                }
            }

            // If already open, activate (and optionally reload).
            if (_openByPath.TryGetValue(filePath, out var existing) && existing != null && !existing.IsDisposed)
            {
                existing.Activate();
                // With reloadIfOpen, an already open window is refreshed from disk instead of just
                // being activated.
                if (reloadIfOpen) LoadRecordIntoForm(existing, filePath);
                SetStatus("Already open: " + Path.GetFileName(filePath));
                return;
            }

            var child = OpenSpecimenView(Path.GetFileName(filePath), filePath, true, false, false);

            // track
            _openByPath[filePath] = child;

            // ensure loaded
            LoadRecordIntoForm(child, filePath);

            // The file is read again after loading so the index info matches the text on disk.
            var json = SharedJsonFileStore.ReadText(filePath);
            RefreshIndexInfo(filePath, json);
            SetStatus("Open specimen: " + Path.GetFileName(filePath));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, GetRootMessage(ex), "Opening specimen error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Failed opening specimen");
        }
    }

    /// <summary>
    /// Persists the stratigraphic position stored on a linked Specimen,
    /// through its open window when there is one.
    /// </summary>
    public string PersistSpecimenStratigraphicPositionFromFeature(
        string filePath,
        StratigraphicSpecimenPosition position)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return "The specimen file could not be found.";

        try
        {
            var full = Path.GetFullPath(filePath);
            // An open classification window for the same file is preferred, so the save goes
            // through that window rather than past it.
            var activeChild = base.MdiChildren
                .OfType<WinFormsMdiPrototype.ScientificClassificationViewForm>()
                .FirstOrDefault(child => PathsReferToSameFile(child.LoadedPath, full));

            if (activeChild != null)
            {
                var childFailure = activeChild.PersistStratigraphicPositionFromFeature(position);
                // A blank result means success. Only then is the file reindexed, and the result is
                // returned either way.
                if (string.IsNullOrWhiteSpace(childFailure))
                {
                    var refreshedChildJson = SharedJsonFileStore.ReadText(full);
                    UpdateSearchIndexForFile(full, refreshedChildJson);
                }

                return childFailure;
            }

            // With no open window, the service writes the position to the file directly.
            var failure = StratigraphicSpecimenLinkService.PersistPosition(full, position);
            if (string.IsNullOrWhiteSpace(failure))
            {
                var updatedJson = SharedJsonFileStore.ReadText(full);
                UpdateSearchIndexForFile(full, updatedJson);
            }

            return failure;
        }
        catch (Exception ex)
        {
            // Exceptions are returned as text, so callers always get a string and never a throw.
            return GetRootMessage(ex);
        }
    }

    /// <summary>
    /// Opens the linked Site's stratigraphic column and focuses the
    /// section/bed/horizon carried by the specimen's link.
    /// </summary>
    public void OpenStratigraphicColumnFromSpecimenFeature(
        string specimenPath,
        StratigraphicSpecimenPosition position)
    {
        // A site that cannot be resolved or no longer exists stops here with a warning.
        var sitePath = StratigraphicSpecimenLinkService.ResolveSitePathFromSpecimen(specimenPath, position);
        if (string.IsNullOrWhiteSpace(sitePath) || !File.Exists(sitePath))
        {
            MessageBox.Show(
                this,
                "The Site record for this stratigraphic link could not be found. The collection may have been moved, the Site renamed outside CalteMex, or the link may refer to an unavailable collection.",
                "Open in Stratigraphic Column",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        sitePath = Path.GetFullPath(sitePath);

        // An existing site window is reused when its loaded path refers to the same file.
        var existingSiteChild = base.MdiChildren
            .OfType<WinFormsMdiPrototype.FossilSiteViewForm>()
            .FirstOrDefault(child => PathsReferToSameFile(child.LoadedPath, sitePath));

        var siteChild = existingSiteChild ?? OpenSiteView(
            Path.GetFileName(sitePath),
            sitePath);

        // Only a newly opened window is registered in _openByPath and loaded. A reused one keeps
        // its current state.
        if (existingSiteChild == null)
        {
            _openByPath[sitePath] = siteChild;
            LoadRecordIntoForm(siteChild, sitePath);
        }

        siteChild.Activate();
        // Focuses the column on the section, bed and horizon ids carried by the specimen's link.
        siteChild.OpenStratigraphicColumnAt(new StratigraphicSelectionTarget(
            position.SectionId,
            position.BedId,
            position.HorizonId));
    }
    }
}

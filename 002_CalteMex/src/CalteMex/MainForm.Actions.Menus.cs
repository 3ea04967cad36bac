/*
 * Keeps the main window's commands in step with the current selection, finds an anatomy and
 * morphology reference image for the selected specimen, keeps the classification pane on the
 * selected record, lets the user resize the index panel, and opens the search engine.
 * UpdateRecordActions works out selection, mode, collection and licence flags, sets every menu and
 * context item from them, and then normally calls UpdateAnatomyMorphologyMenus. The image lookup
 * goes from ResolveSelectedRecordPath to the cached record and then to ConfigureActionItem, which
 * reads a taxon index that is built on a thread-pool task from the taxonomy JSON files. The
 * _anatomyMorphologyIndex* fields are shared between the UI thread and that task, and every access
 * to them takes _anatomyMorphologyIndexSync. Until a build for the current root has been
 * published, lookups find no image; the build's continuation refreshes the menus on the UI thread
 * when it finishes.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Persistence;


namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Refreshes contextual commands for the current selection.
        /// </summary>
        private void UpdateRecordActions(int? selectionCount = null, bool refreshAnatomy = true)
        {
            // Callers that already know the selection size can pass it, which saves a second
            // count; otherwise CountSelectedFiles supplies it.
            int count = selectionCount ?? CountSelectedFiles();
            bool hasSelection = count > 0;
            bool single = count == 1;
            bool specimens = _currentKind == CollectionKind.Specimens;
            _ = _currentKind;
            // Comparison needs Specimens mode and between two and four selected records,
            // inclusive; with 5 selected this is false and the tooltip asks for two to four.
            bool canCompare = specimens && count >= 2 && count <= 4;
            bool canModify = CanModifyActiveCollection;
            bool available = IsActiveCollectionAvailable;
            // The licence flag comes from the licence session, not from the collection, so it
            // gates the collection-management commands below even when no collection is usable.
            bool licensed = CalteMex.Licensing.CalteMexLicenseSession.Current.CanModify;
            // The singular and plural nouns feed every label, so one set of commands reads as
            // either specimen or site commands.
            string noun = specimens ? "specimen" : "site";
            string nouns = specimens ? "specimens" : "sites";

            if (_miNewRecordMenu != null)
            {
                _miNewRecordMenu.Text = specimens ? "New specimen record..." : "New site record...";
                _miNewRecordMenu.ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(canModify ? $"Create a new {noun} record." : "The active collection is unavailable or read-only.", 72);
                _miNewRecordMenu.Enabled = canModify;
            }
            string newFromText = specimens ? "New specimen from this one..." : "New site from this one...";
            // The third argument is null for commands shared by both modes, true for Word export,
            // and the specimens flag for specimen-only commands.
            UpdateMenuCommands("NewFromSelected", single && canModify, null, newFromText, single ? $"Create a new {noun} using this {noun} as a starting point." : $"Select exactly one {noun} first.");
            UpdateMenuCommands("OpenRecord", single && available, null, $"Open {noun}", single ? $"Open the selected {noun}." : $"Select exactly one {noun} first.");
            UpdateMenuCommands("OpenJson", single && available, null, single ? $"Open {noun} JSON" : "Open selected JSON", null);
            UpdateMenuCommands("Reveal", single && available, null, "Show in Explorer", null);
            UpdateMenuCommands("CopyPath", single && available, null, "Copy full path", null);
            // In Specimens mode a count of 0 gives "Delete selected specimens", 1 gives "Delete
            // specimen", and 3 gives "Delete 3 specimens".
            string deleteText = $"Delete {(count == 0 ? "selected " + nouns : count == 1 ? noun : $"{count} {nouns}")}";
            UpdateMenuCommands("Delete", hasSelection && canModify, null, deleteText, canModify ? "Delete the selected record(s) after confirmation." : "The active collection is unavailable or read-only.");
            string exportWordText = $"Export {(count == 0 ? "selected" : count == 1 ? "this " + noun : $"{count} {nouns}")} to Word...";
            UpdateMenuCommands("ExportWord", hasSelection && available, true, exportWordText, null);
            // The readiness label always uses specimen wording; the command is only enabled in
            // Specimens mode with a selection.
            string readinessText = $"Darwin Core readiness{(count == 0 ? "..." : count == 1 ? " for this specimen..." : $" for {count} specimens...")}";
            UpdateMenuCommands("DarwinCoreReadiness", specimens && hasSelection && available, specimens, readinessText, null);
            string dwcExportText = count == 0 ? "Export Darwin Core..." : count == 1 ? "Export this specimen to Darwin Core..." : $"Export {count} specimens to Darwin Core...";
            // The three Darwin Core export commands ignore the selection count. They need a
            // specimens repository root that is set and exists on disk, checked again on every
            // refresh, so deleting that folder disables them.
            UpdateMenuCommands("DarwinCoreExport", specimens && available && !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot), specimens, dwcExportText, null);
            string dwcArchiveText = count == 0 ? "Export Darwin Core Archive (DwC-A)..." : count == 1 ? "Export this specimen as Darwin Core Archive (DwC-A)..." : $"Export {count} specimens as Darwin Core Archive (DwC-A)...";
            UpdateMenuCommands("DarwinCoreArchive", specimens && available && !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot), specimens, dwcArchiveText, null);
            string publishingText = count == 0 ? "Institutional Publishing / DwC Data Package..." : count == 1 ? "Publish this specimen / DwC Data Package..." : $"Publish {count} specimens / DwC Data Package...";
            UpdateMenuCommands("InstitutionalDarwinCorePublishing", specimens && available && !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot), specimens, publishingText, null);
            // The count is shown from two selections upward, even above four, while canCompare
            // keeps the command disabled.
            string compareText = $"Compare{(count >= 2 ? $" {count} selected specimens..." : " selected specimens...")}";
            UpdateMenuCommands("Compare", canCompare, specimens, compareText, canCompare ? "Open two to four selected specimens side by side." : "Select two to four specimens to compare.");
            string catalogueText = $"Create Specimen Images Catalogue{(count >= 2 ? $" from {count} specimens..." : "...")}";
            // The catalogue needs at least two specimens and has no upper limit.
            UpdateMenuCommands("Catalogue", specimens && count >= 2 && available, specimens, catalogueText, null);
            string sendMobileText = $"Send {(count == 0 ? "selected" : count == 1 ? "this specimen" : $"{count} specimens")} to Fossils Mobile...";
            UpdateMenuCommands("SendMobile", specimens && hasSelection && available, specimens, sendMobileText, null);
            string printLabelsText = $"Print {(count == 0 ? "specimen labels" : count == 1 ? "label for this specimen" : $"labels for {count} specimens")}...";
            UpdateMenuCommands("PrintLabels", specimens && hasSelection && available, specimens, printLabelsText, null);
            if (_miPrintRoot != null) _miPrintRoot.Visible = specimens;
            // Backup and restore of a single record need exactly one selected record in an
            // available collection.
            bool canUseRecordHistory = single && available;
            UpdateMenuCommands("RecordBackup", canUseRecordHistory, null, single ? $"Create backup of this {noun}" : "Create backup of selected record now", null);
            UpdateMenuCommands("RecordRestore", canUseRecordHistory, null, single ? $"Restore previous version of this {noun}..." : "Restore selected record version...", null);
            // The reference submenu is hidden in Sites mode and enabled only for one specimen in
            // an available collection.
            if (_miReferenceCtxRoot != null) { _miReferenceCtxRoot.Visible = specimens; _miReferenceCtxRoot.Enabled = specimens && single && available; }
            if (_miExportPrintCtxRoot != null) { _miExportPrintCtxRoot.Visible = true; _miExportPrintCtxRoot.Enabled = hasSelection && available; }
            if (_miRecordHistoryCtxRoot != null) { _miRecordHistoryCtxRoot.Visible = true; _miRecordHistoryCtxRoot.Enabled = canUseRecordHistory; }
            if (_miShowClassifCtx != null) { _miShowClassifCtx.Visible = specimens; _miShowClassifCtx.Enabled = specimens && single && available; }
            if (_miClassificationViewMenu != null)
            {
                _miClassificationViewMenu.Visible = true;
                _miClassificationViewMenu.Enabled = specimens && single && available;
                _miClassificationViewMenu.ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(specimens ? (single ? "Open the selected specimen and focus its scientific classification." : "Select exactly one specimen first.") : "Classification view is available in Specimens mode.", 72);
            }
            // The sections menu is shown and enabled in every mode and state.
            if (_miSectionsRoot != null) { _miSectionsRoot.Visible = true; _miSectionsRoot.Enabled = true; }
            if (_miSearchRepository != null) { _miSearchRepository.Visible = specimens; _miSearchRepository.Enabled = specimens; }
            if (_miSearchEngine != null) { _miSearchEngine.Visible = specimens; _miSearchEngine.Enabled = specimens; }
            if (_miResetIndex != null) _miResetIndex.Enabled = available;
            if (_miOptions != null) _miOptions.Enabled = true;

            // Source-of-truth editors are available regardless of menu mode; edit operations remain guarded by the active collection state.
            if (_miTaxonomyManager != null) _miTaxonomyManager.Enabled = canModify;
            if (_miTaxonKeyBuilder != null) _miTaxonKeyBuilder.Enabled = canModify;
            if (_miDropdownManager != null) _miDropdownManager.Enabled = canModify;
            if (_miGeologyManager != null) _miGeologyManager.Enabled = canModify;
            if (_miExhibitionManager != null) _miExhibitionManager.Enabled = canModify;
            if (_miFieldSessionManager != null) _miFieldSessionManager.Enabled = canModify;
            if (_miBackupCollection != null) _miBackupCollection.Enabled = available;
            // Restoring a collection depends only on the licence, so it stays enabled when the
            // active collection is unavailable.
            if (_miRestoreCollection != null) _miRestoreCollection.Enabled = licensed;

            if (_miCollectionManager != null) _miCollectionManager.Enabled = licensed;
            if (_miNewCollectionWizard != null) _miNewCollectionWizard.Enabled = licensed;
            if (_miModifyCollection != null) _miModifyCollection.Enabled = canModify;
            if (_miCollectionStructureManager != null) _miCollectionStructureManager.Enabled = canModify;

            // Administration commands need a licence and an administrator session. The root menu
            // below checks only the administrator flag, so an unlicensed administrator sees the
            // menu with all four items disabled.
            bool isAdmin = licensed && CalteMex.Security.CalteMexSession.IsAdministrator;
            if (_miUserAdministration != null) _miUserAdministration.Enabled = isAdmin;
            if (_miStorageLocations != null) _miStorageLocations.Enabled = isAdmin;
            if (_miBackupRestoreManager != null) _miBackupRestoreManager.Enabled = isAdmin;
            if (_miStorageMigration != null) _miStorageMigration.Enabled = isAdmin;
            if (_miAdministrationRoot != null) _miAdministrationRoot.Visible = CalteMex.Security.CalteMexSession.IsAdministrator;
            // The index list is disabled whenever the active collection is unavailable.
            _indexList.Enabled = available;
            // Passing refreshAnatomy as false skips the image lookup for callers that do not need
            // it.
            if (refreshAnatomy) UpdateAnatomyMorphologyMenus();
            UpdateComparisonScrollVisibility(null);
        }
        /// <summary>
        /// Resolves, caches, and exposes the anatomy/morphology image for the selected specimen taxon.
        /// </summary>
        private void UpdateAnatomyMorphologyMenus()
        {
            var sw = Stopwatch.StartNew();
            // Both fields are cleared first so that a failed lookup leaves null here, not the
            // previous selection's image.
            _currentAnatomyMorphologyImagePath = null;
            _currentAnatomyMorphologyTaxonLabel = null;

            // Because of the short-circuit, the lookup does not run in Sites mode and the out
            // fields stay null.
            bool available = _currentKind == CollectionKind.Specimens
                && TryGetSelectedAnatomyImage(out _currentAnatomyMorphologyImagePath, out _currentAnatomyMorphologyTaxonLabel);

            if (_miAnatomyMorphologyMenu != null)
            {
                _miAnatomyMorphologyMenu.Visible = true;
                _miAnatomyMorphologyMenu.Enabled = available;
                _miAnatomyMorphologyMenu.ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(available
                    ? "Open anatomy and morphology image for " + _currentAnatomyMorphologyTaxonLabel
                    : "No anatomy and morphology reference image is available for the selected specimen.", 72);
            }

            if (_miAnatomyMorphologyCtx != null)
            {
                // The context item is hidden in Sites mode, while the main menu item stays visible
                // but disabled.
                _miAnatomyMorphologyCtx.Visible = _currentKind == CollectionKind.Specimens;
                _miAnatomyMorphologyCtx.Enabled = available;
                _miAnatomyMorphologyCtx.ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(available
                    ? "Open anatomy and morphology image for " + _currentAnatomyMorphologyTaxonLabel
                    : "No anatomy and morphology reference image is available for the selected specimen.", 72);
            }

            // The trace records whether the index was ready. A lookup made before it is ready
            // reports no image, and the build continuation calls this method again.
            TraceNavigation($"AnatomyMorphology visibility lookup={FormatElapsed(sw)} available={available} cacheReady={IsAnatomyIndexReady()}");
        }

        /// <summary>
        /// Opens the anatomy/morphology form for the current selection.
        /// </summary>
        private void OpenAnatomyMorphologyReference()
        {
            try
            {
                // The image is looked up again on click because the selection or the index may
                // have changed since the menus were refreshed. On failure the menus are refreshed
                // so the item becomes disabled.
                if (!TryGetSelectedAnatomyImage(out string imagePath, out string displayTitle))
                {
                    MessageBox.Show(this,
                        "No anatomy and morphology image is available for the selected specimen taxon.",
                        "Anatomy and morphology",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    UpdateAnatomyMorphologyMenus(); return;
                }

                // The reference form is modeless and owned by the main window.
                var form = new AnatomyMorphologyReferenceForm(imagePath, displayTitle);
                form.Show(this);
                SetStatus("Opened anatomy and morphology reference: " + displayTitle);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or form creation is shown as an error dialog and
                // is not passed up.
                MessageBox.Show(this, ex.Message, "Anatomy and morphology", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resolves the image through the fast lookup path: cached record -> hierarchy.
        /// </summary>
        private bool TryGetSelectedAnatomyImage(out string imagePath, out string taxonLabel)
        {
            imagePath = null;
            taxonLabel = null;

            // The path is null outside Specimens mode, which ends the lookup there.
            string activeFile = ResolveSelectedRecordPath();
            if (string.IsNullOrWhiteSpace(activeFile)) return false;

            // The taxonomy folder is the root the anatomy index is built from and matched against.
            string collectionRoot = CollectionDataPathProvider.TaxonomyFolder;
            if (string.IsNullOrWhiteSpace(collectionRoot)) return false;

            // Only a record already held by MuseumRecordCache is used; if TryGetCached misses, no
            // image is reported.
            if (!MuseumRecordCache.TryGetCached(activeFile, out var record) || record == null)
                return false;

            return ConfigureActionItem(record, activeFile, collectionRoot, out imagePath, out taxonLabel);
        }

        /// <summary>
        /// Returns the active full specimen record path for MDI children and the persistent classification pane.
        /// </summary>
        private string ResolveSelectedRecordPath()
        {
            if (_currentKind != CollectionKind.Specimens)
                return null;

            // Sources are tried in this order: the selected index entry, then the active MDI
            // child's LoadedPath, then the classification pane's loaded record.
            IndexEntry entry = GetSelectedIndexEntry();
            if (entry != null)
            {
                string selected = GetEntryPath(entry);
                // GetFullPath failures are swallowed, so an unusable path falls through to the
                // next source.
                if (!string.IsNullOrWhiteSpace(selected)) { try { return Path.GetFullPath(selected); } catch { } }
            }

            object activeChild = ActiveMdiChild;
            // Reflection reads an instance property named LoadedPath, public or not, from
            // whichever child type is active; a child without that property yields null.
            string path = activeChild?.GetType().GetProperty("LoadedPath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(activeChild) as string;
            if (!string.IsNullOrWhiteSpace(path)) { try { return Path.GetFullPath(path); } catch { } }
            if (_classificationView != null && !_classificationView.IsDisposed)
            {
                string classificationPath = _classificationView.LoadedPath;
                if (!string.IsNullOrWhiteSpace(classificationPath)) { try { return Path.GetFullPath(classificationPath); } catch { } }
            }
            return null;
        }

        /// <summary>
        /// Walks the record's classification from Species up to Kingdom. It returns the first level
        /// whose normalized name has an index entry whose image resolves to an existing file. For
        /// example, with Species blank and Genus "homo_sapiens", the key is "Genera", the separator
        /// and "HOMO SAPIENS"; if that entry has no display name, the label becomes "Genus:
        /// homo_sapiens".
        /// </summary>
        private bool ConfigureActionItem(
            MuseumSpecimenRecord record,
            string specimenFilePath,
            string root,
            out string imagePath,
            out string taxonLabel)
        {
            imagePath = null;
            taxonLabel = null;

            if (record == null || string.IsNullOrWhiteSpace(root)) return false;

            // The index is null while it is being built or when it was built for another root, so
            // no image is offered until the build continuation runs.
            var taxa = GetAnatomyMorphologyIndex(root);
            if (taxa == null) return false;

            ScientificClassification classification =
                record.TaxonomyAndIdentification?.ScientificClassification;
            if (classification == null) return false;

            // The first column must match the JSON property names that BuildAnatomyIndex uses as
            // key prefixes, and the array order sets the lookup priority.
            var levels = new[]
            {
                new TaxonImageSearchCandidate("Species",  "Species", classification.Species),
                new TaxonImageSearchCandidate("Genera",   "Genus",   classification.Genus),
                new TaxonImageSearchCandidate("Families", "Family",  classification.Family),
                new TaxonImageSearchCandidate("Orders",   "Order",   classification.Order),
                new TaxonImageSearchCandidate("Classes",  "Class",   classification.Class),
                new TaxonImageSearchCandidate("Phyla",    "Phylum",  classification.Phylum),
                new TaxonImageSearchCandidate("Kingdoms", "Kingdom", classification.Kingdom)
            };

            string specimenFolder = null;
            // If the directory cannot be derived, the specimen folder stays null and is left out
            // as a resolution root.
            try { specimenFolder = Path.GetDirectoryName(specimenFilePath); } catch { }

            foreach (var level in levels)
            {
                string norm = NormalizeTaxonKey(level.Value);
                if (string.IsNullOrWhiteSpace(norm)) continue;

                string key = MakeIndexKey(level.FileName, norm);
                if (!taxa.TryGetValue(key, out var entry)) continue;

                // A matched taxon whose image does not resolve to an existing file does not stop
                // the search; the next, broader level is tried.
                string resolved = ResolveAnatomyImagePath(entry.RawImagePath, root, entry.TaxonomyFileFolder, specimenFolder);
                if (string.IsNullOrWhiteSpace(resolved)) continue;

                imagePath = resolved;
                string taxon = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? level.Value ?? string.Empty
                    : entry.DisplayName;
                taxonLabel = level.LevelLabel + ": " + taxon;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the prepared lookup; a missing or stale index is rebuilt in the background.
        /// </summary>
        private Dictionary<string, AnatomyImageEntry> GetAnatomyMorphologyIndex(string root)
        {
            string fullRoot;
            // The root is made absolute so that it compares equal to the root stored by the build.
            try { fullRoot = Path.GetFullPath(root); } catch { return null; }

            // Each lookup asks for a build. StartAnatomyIndexBuild returns early when the index is
            // fresh or a build for this root is already running.
            StartAnatomyIndexBuild(fullRoot);
            lock (_anatomyMorphologyIndexSync)
            {
                // The published dictionary is only replaced as a whole by a finished build, never
                // filled in place, so the reference returned here is complete.
                if (!_anatomyMorphologyIndexReady || !string.Equals(_anatomyMorphologyIndexRoot, fullRoot, StringComparison.OrdinalIgnoreCase)) return null;
                return _anatomyMorphologyIndex;
            }
        }

        private bool IsAnatomyIndexReady() { lock (_anatomyMorphologyIndexSync) return _anatomyMorphologyIndexReady; }

        private void StartAnatomyIndexBuild(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return;
            try { root = Path.GetFullPath(root); } catch { return; }
            Task newBuild;
            lock (_anatomyMorphologyIndexSync)
            {
                bool sameRoot = string.Equals(_anatomyMorphologyIndexRoot, root, StringComparison.OrdinalIgnoreCase);
                // For the same root, a ready index younger than
                // AnatomyMorphologyIndexRefreshInterval is kept. Once it is older, a rebuild
                // starts while the old index is still served, because the ready flag stays true.
                if (sameRoot && _anatomyMorphologyIndexReady && DateTime.UtcNow - _anatomyMorphologyIndexBuiltUtc < AnatomyMorphologyIndexRefreshInterval) return;
                Task buildTask = _anatomyMorphologyIndexBuildTask;
                // This avoids starting a second build while one for the same root has not
                // completed.
                if (buildTask != null && !buildTask.IsCompleted && string.Equals(_anatomyMorphologyIndexBuildRoot, root, StringComparison.OrdinalIgnoreCase)) return;
                // On a root change the old index is dropped and marked not ready, so lookups
                // return nothing instead of entries from the other root.
                if (!sameRoot) { _anatomyMorphologyIndexRoot = root; _anatomyMorphologyIndexReady = false; _anatomyMorphologyIndex = new Dictionary<string, AnatomyImageEntry>(StringComparer.OrdinalIgnoreCase); }
                // Recording the build root lets only the most recently requested build publish its
                // result in BuildAnatomyIndex.
                _anatomyMorphologyIndexBuildRoot = root;
                newBuild = Task.Run(() => BuildAnatomyIndex(root));
                _anatomyMorphologyIndexBuildTask = newBuild;
            }
            // The continuation runs on the thread pool whatever state the build ended in. It
            // marshals to the UI thread with BeginInvoke only while the form has a live handle,
            // and refreshes the menus only when a specimen path is selected.
            newBuild.ContinueWith(_ => { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { if (ResolveSelectedRecordPath() != null) UpdateAnatomyMorphologyMenus(); })); }, TaskScheduler.Default);
        }

        /// <summary>
        /// Scans every JSON file under the root. For each level property that holds an array, rows
        /// with an image path are indexed under both their Key and their Name. The result is built
        /// in a local dictionary and published under the lock at the end.
        /// </summary>
        private void BuildAnatomyIndex(string root)
        {
            var sw = Stopwatch.StartNew();
            var index = new Dictionary<string, AnatomyImageEntry>(StringComparer.OrdinalIgnoreCase);
            int filesParsed = 0;
            int rowsVisited = 0;
            int imageRows = 0;
            (string Key, string LevelName)[] sources =
            {
                ("Species",  "Species"),
                ("Genera",   "Genus"),
                ("Families", "Family"),
                ("Orders",   "Order"),
                ("Classes",  "Class"),
                ("Phyla",    "Phylum"),
                ("Kingdoms", "Kingdom")
            };

            try
            {
                // A missing root returns early, but the finally block still publishes the empty
                // index as ready, so no images are found until the refresh interval passes.
                if (!Directory.Exists(root)) return;

                foreach (string filePath in EnumerateJsonFiles(root))
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(filePath, global::System.Text.Encoding.UTF8));
                        filesParsed++;
                        // Files whose root is not a JSON object are counted as parsed but add
                        // nothing.
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;

                        // The taxonomy file's folder is stored with each entry so that relative
                        // image paths can be resolved against it later.
                        string folder = Path.GetDirectoryName(filePath) ?? root;

                        foreach ((string levelKey, string levelName) in sources)
                        {
                            if (!doc.RootElement.TryGetProperty(levelKey, out var rootArray))
                                continue;
                            if (rootArray.ValueKind != JsonValueKind.Array)
                                continue;

                            foreach (JsonElement entryElement in rootArray.EnumerateArray())
                            {
                                rowsVisited++;
                                // The four property names are tried in this order, and the first
                                // one that yields a non-null value is used.
                                string raw =
                                    GetJsonPathText(entryElement, new[] { "AnatomyMorphologyImagePath" }) ??
                                    GetJsonPathText(entryElement, new[] { "AnatomyAndMorphologyImagePath" }) ??
                                    GetJsonPathText(entryElement, new[] { "AnatomyImagePath" }) ??
                                    GetJsonPathText(entryElement, new[] { "MorphologyImagePath" });

                                if (string.IsNullOrWhiteSpace(raw)) continue;
                                imageRows++;

                                // A missing Key or Name becomes an empty string; the display name
                                // prefers the trimmed Name and falls back to the trimmed Key.
                                string key = GetJsonPathText(entryElement, new[] { "Key" }) ?? string.Empty;
                                string name = GetJsonPathText(entryElement, new[] { "Name" }) ?? string.Empty;
                                string commonName = !string.IsNullOrWhiteSpace(name)
                                    ? name.Trim()
                                    : key.Trim();

                                var entry = new AnatomyImageEntry(
                                    raw.Trim(),
                                    folder,
                                    commonName,
                                    levelName);

                                // The same entry is indexed under both Key and Name, so a
                                // classification value matching either finds it; empty values are
                                // skipped by AddAnatomyIndexEntry.
                                AddAnatomyIndexEntry(index, levelKey, key, entry);
                                AddAnatomyIndexEntry(index, levelKey, name, entry);
                            }
                        }
                    }
                    catch
                    {
                        // Ignore one broken file so the rest of the index remains available.
                    }
                }
            }
            finally
            {
                // A build whose root is no longer the latest requested build root is thrown away
                // here instead of overwriting a newer request.
                lock (_anatomyMorphologyIndexSync)
                {
                    if (string.Equals(_anatomyMorphologyIndexBuildRoot, root, StringComparison.OrdinalIgnoreCase))
                    {
                        _anatomyMorphologyIndex = index;
                        _anatomyMorphologyIndexRoot = root;
                        _anatomyMorphologyIndexReady = true;
                        _anatomyMorphologyIndexBuiltUtc = DateTime.UtcNow;
                    }
                }
                // The performance trace is written on every path, including an early return or a
                // failure.
                Trace.WriteLine(
                    $"[PERF][MainForm][{DateTime.Now:HH:mm:ss.fff}][ANATOMY] " +
                    $"Index build root='{root}' filesParsed={filesParsed} " +
                    $"rowsVisited={rowsVisited} imageRows={imageRows} keys={index.Count} " +
                    $"total={sw.Elapsed.TotalMilliseconds:N1} ms (background)");
            }
        }

        private static void AddAnatomyIndexEntry(
            Dictionary<string, AnatomyImageEntry> index,
            string levelName,
            string taxonValue,
            AnatomyImageEntry entry)
        {
            // The same normalization as the lookup side, so a value like "homo_sapiens" and "Homo
            // Sapiens" reach the same key.
            string norm = NormalizeTaxonKey(taxonValue);
            if (string.IsNullOrWhiteSpace(norm)) return;
            // TryAdd keeps the first entry for a key in file enumeration order, so later files
            // with the same level and name are ignored.
            string key = MakeIndexKey(levelName, norm);
            // Preserve the first imaged entry (lookup order: Species -> Kingdom).
            index.TryAdd(key, entry);
        }

        /// <summary>
        /// The U+001F unit separator joins the level and the name, so a level prefix cannot run
        /// into the taxon text and form another key.
        /// </summary>
        private static string MakeIndexKey(string levelName, string normalizedTaxon)
            => levelName + "\u001F" + normalizedTaxon;

        /// <summary>
        /// Clearing the root makes the next StartAnatomyIndexBuild treat the root as changed and
        /// start a fresh build.
        /// </summary>
        private void ResetAnatomyIndex()
        {
            lock (_anatomyMorphologyIndexSync)
            {
                _anatomyMorphologyIndexReady = false;
                _anatomyMorphologyIndexBuiltUtc = default;
                _anatomyMorphologyIndex = new Dictionary<string, AnatomyImageEntry>(StringComparer.OrdinalIgnoreCase);
                _anatomyMorphologyIndexRoot = null;
            }
        }

        // -- helpers --------------------------------------------------------

        private static IEnumerable<string> EnumerateJsonFiles(string root)
        {
            // Walks the tree depth-first with an explicit stack instead of recursion, and yields
            // files lazily as each folder is reached.
            var stack = new Stack<string>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                string dir = stack.Pop();

                IEnumerable<string> files;
                // A folder whose files cannot be listed is skipped, together with its subfolders.
                try { files = Directory.EnumerateFiles(dir, "*.json"); }
                catch { continue; }

                foreach (string f in files)
                    yield return f;

                try
                {
                    // Subfolders are pushed after the folder's own files have been yielded, so the
                    // last one pushed is visited next.
                    foreach (string sub in Directory.EnumerateDirectories(dir))
                        stack.Push(sub);
                }
                catch { }
            }
        }

        private static string ResolveAnatomyImagePath(
            string rawImagePath,
            string taxonomyRoot,
            string taxonomyFileFolder,
            string specimenFolder)
        {
            if (string.IsNullOrWhiteSpace(rawImagePath)) return null;
            // The raw path is resolved from the taxonomy file's folder, with the taxonomy root,
            // the images folder and the specimen folder as further roots.
            string resolved = PortableFilePathService.Resolve(rawImagePath, taxonomyFileFolder, new[] { taxonomyRoot, CollectionDataPathProvider.ImagesFolder, specimenFolder });
            if (string.IsNullOrWhiteSpace(resolved)) return null;
            try
            {
                string full = Path.GetFullPath(resolved);
                // Only a path to an existing file is returned; resolution or path errors give
                // null.
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Normalizes a taxon name into an index lookup key.
        /// </summary>
        private static string NormalizeTaxonKey(string value)
        {
            // Blank input gives an empty key, which callers treat as nothing to index or look up.
            if (string.IsNullOrWhiteSpace(value)) return "";
            string t = RemoveTextBetweenParentheses(value).Replace('_', ' ');
            // Underscores become spaces and runs of whitespace collapse before uppercasing; for
            // example "  homo_sapiens " becomes "HOMO SAPIENS".
            return Regex.Replace(t, @"\s+", " ").Trim().ToUpperInvariant();
        }


        /// <summary>
        /// Refreshes the full specimen file path used by the persistent
        /// classification view. Run it only in Specimens mode and only when
        /// the currently loaded record is different from the active selection.
        /// </summary>
        private void SyncClassificationView()
        {
            if (_currentKind != CollectionKind.Specimens) return;
            if (_classificationView == null || _classificationView.IsDisposed) return;

            IndexEntry entry = GetSelectedIndexEntry();
            if (entry == null) return;

            string path = GetEntryPath(entry);
            if (string.IsNullOrWhiteSpace(path)) return;

            // Both paths are made absolute before the case-insensitive comparison, so relative and
            // absolute forms of the same file do not cause a reload.
            path = Path.GetFullPath(path);

            if (!string.IsNullOrWhiteSpace(_classificationView.LoadedPath)
                && string.Equals(
                    Path.GetFullPath(_classificationView.LoadedPath),
                    path,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The pane reloads only when the selected specimen differs from the one it already
            // shows.
            _classificationView.LoadRecord(path);
        }

        // === OPTIONS ============================================

        private void ScheduleSettingsSave()
        {
            // Stop followed by Start restarts the timer's countdown, so calls arriving within the
            // interval push the save back, and the flag records that a save is due.
            _pendingSettingsSave = true;
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }
        
        private void QueueSettingsSave()
        {
            // The same flag-and-restart steps as ScheduleSettingsSave.
            _pendingSettingsSave = true;
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }




        /// <summary>
        /// Captures the mouse while resizing the index panel and shows a guide line until the drag ends.
        /// </summary>
        private void AttachSplitterDrag()
        {
            // These locals are captured by the handlers below and hold the drag state for the
            // form's lifetime.
            bool dragging = false;
            int dragStartX = 0;
            int startWidth = 0;
            int pendingWidth = _indexPanel.Width;

            // A 2-pixel guide marks the target position, and the panel itself is resized only when
            // the drag ends, so moving the mouse does not re-lay out the window.
            Panel dragGuide = new Panel
            {
                Visible = false,
                Width = 2,
                BackColor = SystemColors.Highlight,
                TabStop = false
            };
            Controls.Add(dragGuide);

            _splitter.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                dragging = true;
                // The position is converted to form coordinates so that the width change is
                // measured in the same space as the splitter and the guide.
                dragStartX = PointToClient(_splitter.PointToScreen(e.Location)).X;
                startWidth = _indexPanel.Width;
                pendingWidth = startWidth;
                // The guide spans from below the menu strip to the top of the status bar.
                dragGuide.SetBounds(_splitter.Left, _menu.Height, dragGuide.Width, _status.Top - _menu.Height);
                dragGuide.Visible = true;
                dragGuide.BringToFront();
                // Capturing the mouse keeps MouseMove and MouseUp coming to the splitter when the
                // cursor leaves it.
                _splitter.Capture = true;
            };

            _splitter.MouseMove += delegate(Object sender, MouseEventArgs e)
            {
                if (!dragging) return;
                int deltaX = PointToClient(_splitter.PointToScreen(e.Location)).X - dragStartX;
                int width = startWidth + deltaX;
                // The width is clamped between the panel's minimum width and the client width
                // minus the splitter minus 120 pixels; with a 1000-pixel client and a 4-pixel
                // splitter the maximum is 876.
                if (width < _indexPanel.MinimumSize.Width) width = _indexPanel.MinimumSize.Width;
                if (width > ClientSize.Width - _splitter.Width - 120) width = ClientSize.Width - _splitter.Width - 120;
                pendingWidth = width;
                // The guide moves by the same amount as the width change from where the drag
                // started.
                dragGuide.Left = _splitter.Left + width - startWidth;
            };

            // MouseUp and MouseCaptureChanged both end the drag. The dragging flag makes it run
            // once, since releasing capture here raises CaptureChanged again after the flag is
            // already cleared.
            EventHandler finishDrag = delegate(object sender, EventArgs e)
            {
                if (!dragging) return;
                dragging = false;
                _splitter.Capture = false;
                dragGuide.Visible = false;
                _indexPanel.Width = pendingWidth;
                LayoutMdiClient();
                // The stored width is read back from the panel after assignment and then queued
                // for saving with the settings.
                _indexWidth = _indexPanel.Width;
                ScheduleSettingsSave();
            };

            _splitter.MouseUp += delegate(object sender, MouseEventArgs e) { finishDrag(sender, e); };
            _splitter.MouseCaptureChanged += finishDrag;
        }

        /// <summary>
        /// Keep MdiClient bounds fully synchronous with the visible indexPanel/splitter.
        /// </summary>
        private void LayoutMdiClient()
        {
            if (_mdiClient == null) return;

            int menuHeight = _menu.Height;
            int statusHeight = _status.Height;
            // The index column's width includes the splitter, so the MDI client starts to the
            // right of both.
            int indexWidth = _indexPanel.Width + _splitter.Width;

            int clientWidth = ClientSize.Width - indexWidth;
            int clientHeight = ClientSize.Height - menuHeight - statusHeight;

            // Sizes are clamped to zero so a very small window does not produce negative bounds.
            if (clientWidth < 0) clientWidth = 0;
            if (clientHeight < 0) clientHeight = 0;

            Rectangle desired = new Rectangle(indexWidth, menuHeight, clientWidth, clientHeight);
            // Bounds are assigned only when they differ, which avoids an extra layout pass.
            if (_mdiClient.Bounds != desired)
                _mdiClient.Bounds = desired;

            // The index panel and splitter are brought to the front so they stay above the MDI
            // client in z-order.
            if (_indexPanel.Parent == this)
                _indexPanel.BringToFront();
            if (_splitter.Parent == this)
                _splitter.BringToFront();
        }

        // === SEARCH ENGINE =================================

        private void ShowSearchEngine()
        {
            // With no indexed documents an information message is shown and the search dialog does
            // not open.
            if (_searchIndex.DocumentCount == 0)
            {
                MessageBox.Show(this, "Aucun document n’est indexé dans la collection active. " + "Vérifiez le dossier de la collection ou réinitialisez l’index.", "Search engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using SearchEngineForm form = new SearchEngineForm(_searchIndex, OpenRecordFromPath);
            form.ShowDialog(this);
        }
    }
}

/*
 * Handles the taxon combo boxes' change and hover events, applies accepted edits from the lineage
 * editor, matches taxa by rank key and name, and loads taxonomy search choices asynchronously.
 * Both async loaders share the queued model, queued source, request generation and load task
 * fields, and recheck them after every await so results that belong to a replaced record or source
 * are dropped. Candidate taxonomy file paths are built lazily as full paths, without duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.ProfileSupport;

namespace WinFormsMdiPrototype;

public partial class ScientificClassificationControl
    : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>
    , ISaveRequestingEditor<MuseumSpecimenRecord>
    , IJsonSectionEditor<MuseumSpecimenRecord>
{
    /// <summary>
    /// Reacts to a user change in one combo. Changes made while the hierarchy is being updated, the
    /// UI is loading or free-text mode is on are ignored, so the refreshes and the generic text
    /// handler do not run for them. Otherwise the combo itself, not the sender, is passed on to the
    /// generic handler.
    /// </summary>
    private sealed class ComboChangeHandler
    {
        public System.Windows.Forms.ComboBox combo;
        public ScientificClassificationControl Owner;
        internal void OnComboChanged(object sender, System.EventArgs e)
        {
            if (Owner._updatingHierarchy || Owner._loadingUi || Owner._isFreeTextMode) return;
            Owner.UpdateWarningIndicators();
            Owner.RefreshQuickSearchText();
            Owner.Generic_TextBox_TextChanged(combo, System.EventArgs.Empty);
        }
    }
    /// <summary>
    /// Shows a tooltip for the selected taxon. Leaving the combo or closing its drop-down hides the
    /// tooltip and clears the stored text.
    /// </summary>
    private sealed class ComboHoverHandler
    {
        public System.Windows.Forms.ComboBox combo;
        public ScientificClassificationControl Owner;
        public ComboHoverHandler()
        {
        }
        internal void OnComboSelected(object sender, System.EventArgs e)
        {
            TaxonItem item = combo.SelectedItem as TaxonItem;
            if (item == null) return;
            string text = ScientificClassificationControl.BuildTooltipText(item);
            // No tooltip is shown when nothing is selected, the selection is not a TaxonItem, or
            // the built text is blank.
            if (string.IsNullOrWhiteSpace(text)) return;
            Owner.ShowTooltip(combo, text);
        }
        internal void OnComboLeave(object sender, System.EventArgs e)
        {
            Owner._tip.Hide(combo);
            Owner._currentTooltipText = null;
        }
        internal void OnComboDropDownClosed(object sender, System.EventArgs e)
        {
            Owner._tip.Hide(combo);
            Owner._currentTooltipText = null;
        }
    }
    /// <summary>
    /// Links one lineage editor to the section it edits. On acceptance, the section's additional
    /// assignments are replaced by a new list made by calling Clone on each of the editor's
    /// assignments. Then applied is set, the summary is refreshed and an autosave is queued.
    /// </summary>
    private sealed class AdditionalTaxaEditorContext
    {
        public ScientificClassification section;
        public TaxonomicLineageEditorForm editor;
        public ScientificClassificationControl Owner;
        public bool applied;
        public AdditionalTaxaEditorContext()
        {
        }
        internal void OnAssignmentsAccepted(object sender, System.EventArgs e)
        {
            section.AdditionalTaxonomicAssignments = editor.Assignments.Select(assignment => assignment.Clone()).ToList();
            applied = true;
            Owner.RefreshAdditionalTaxaSummary();
            Owner.QueueAutoSave(false);
        }
    }
    /// <summary>
    /// Matches an item when its normalized rank key and its name both equal the stored values,
    /// ignoring case. Only the stored name is trimmed, so rankKey must already be normalized.
    /// Example: a stored name of " Quercus " matches an item named "quercus", but an item named "
    /// Quercus" does not.
    /// </summary>
    private sealed class LineageNameMatcher
    {
        public string rankKey;
        public string name;
        public LineageNameMatcher()
        {
        }
        internal bool MatchesTaxon(TaxonItem item)
        {
            return string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(item.RankKey), rankKey, System.StringComparison.OrdinalIgnoreCase) && string.Equals(item.Name, name.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Applies a finished load only while the control is undisposed, the generation is still
    /// current and the queued source has the same cache key. On failure the cache entry is removed
    /// so a later request loads it again, and the error placeholder is shown only for the current
    /// generation.
    /// </summary>
    private async Task CompleteTaxonomyLoadAsync(ChoiceSearchSource request, int generation, Task<PreparedChoices> loadTask)
    {
        try
        {
            PreparedChoices data = await loadTask;
            if (IsDisposed || generation != _searchChoicesRequestGeneration || _queuedSearchSource == null || !string.Equals(_queuedSearchSource.CacheKey, request.CacheKey, System.StringComparison.OrdinalIgnoreCase)) return;
            ApplySearchChoices(data, request);
        }
        catch (System.Exception)
        {
            TaxonomySearchDataCache.TryRemove(request.CacheKey, out _);
            if (!IsDisposed && generation == _searchChoicesRequestGeneration) UpdateQuickSearchPlaceholder(false, true);
        }
    }

    /// <summary>
    /// Returns true only when search choices are current for the source and are either empty or
    /// indexed by key. It may queue or restart preparation, await the load, switch the model to the
    /// queued record and apply a taxonomy snapshot.
    /// </summary>
    private async Task<bool> LoadTaxonomyAsync(bool showLoadingState)
    {
        if (IsDisposed)
        {
            return false;
        }

        // A queued record takes precedence over the model that is shown.
        MuseumSpecimenRecord record = _queuedSearchModel ?? Model;
        if (record == null)
        {
            return false;
        }

        if (_queuedSearchSource == null)
        {
            QueueSearchChoicesPreparation(record, _queuedSearchModel != null ? _queuedSearchSourceChanges : CurrentRecordSourceChanges);
        }

        // Read again after queueing, because preparation may still leave no source.
        ChoiceSearchSource source = _queuedSearchSource;
        if (source == null)
        {
            return false;
        }

        if (showLoadingState && !IsSearchChoicesCurrentFor(source))
        {
            UpdateQuickSearchPlaceholder(true, false);
        }

        PreparedChoices data = null;
        Task<PreparedChoices> loadTask = _searchChoicesLoadTask;
        if (IsSearchChoicesCurrentFor(source))
        {
            if (TryGetCachedSearchData(source, out PreparedChoices cached))
            {
                data = cached;
            }
        }
        else
        {
            // A task that is missing, canceled or faulted is replaced by a new preparation before
            // it is awaited.
            if (loadTask == null || loadTask.IsCanceled || loadTask.IsFaulted)
            {
                QueueSearchChoicesPreparation(record, _queuedSearchModel != null ? _queuedSearchSourceChanges : CurrentRecordSourceChanges);
                loadTask = _searchChoicesLoadTask;
            }

            if (loadTask == null)
            {
                UpdateQuickSearchPlaceholder(false, true);
                return false;
            }

            try
            {
                data = await loadTask;
                // The target record or the source may have changed during the await. In that case
                // the result is stale and is discarded.
                if (IsDisposed || _queuedSearchSource == null || !ReferenceEquals(record, _queuedSearchModel ?? Model) || !string.Equals(_queuedSearchSource.CacheKey, source.CacheKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                ApplySearchChoices(data, source);
            }
            catch (System.Exception)
            {
                UpdateQuickSearchPlaceholder(false, true);
                return false;
            }
        }

        if (!ReferenceEquals(record, _queuedSearchModel ?? Model))
        {
            return false;
        }

        // SetModel can reset the quick search box, so its text and selection are saved and
        // restored here. Example: text "Que" with a saved start of 5 restores as start min(5,3)=3
        // and length min(len,0)=0.
        if (!ReferenceEquals(Model, record))
        {
            string text = txtTaxonQuickSearch.Text;
            int selectionStart = txtTaxonQuickSearch.SelectionStart;
            int selectionLength = txtTaxonQuickSearch.SelectionLength;
            using (RecordRefreshContext.Push(_queuedSearchSourceChanges))
            {
                SetModel(record);
            }

            txtTaxonQuickSearch.Text = text;
            txtTaxonQuickSearch.SelectionStart = System.Math.Min(selectionStart, txtTaxonQuickSearch.TextLength);
            txtTaxonQuickSearch.SelectionLength = System.Math.Min(selectionLength, txtTaxonQuickSearch.TextLength - txtTaxonQuickSearch.SelectionStart);
        }

        // Counts as loaded only if there are entries by key and either kingdoms exist or there are
        // no search choices. Otherwise the snapshot is applied again.
        bool alreadyLoaded = IsTaxonomyLoadedFor(source) && _byKey.Count > 0 && (_kingdoms.Count > 0 || _searchChoices.Count == 0);
        if (!alreadyLoaded)
        {
            if (data == null && !TryGetCachedSearchData(source, out data))
            {
                try
                {
                    data = await GetSearchDataAsync(source);
                }
                catch (System.Exception)
                {
                    UpdateQuickSearchPlaceholder(false, true);
                    return false;
                }
            }

            // The snapshot is applied only if the record is still the target after any await.
            if (data != null && ReferenceEquals(record, _queuedSearchModel ?? Model))
            {
                ApplyTaxonomySnapshot(data, source, true);
                RestoreRankSelections();
                RefreshCertaintyControlsFromModel();
            }
        }

        bool loaded = IsSearchChoicesCurrentFor(source) && (_searchChoices.Count == 0 || _byKey.Count > 0);
        UpdateQuickSearchPlaceholder(false, !loaded);
        return loaded;
    }

    /// <summary>
    /// Turns each candidate into a full path and skips any path that GetFullPath rejects.
    /// Duplicates are removed ignoring case. For a path with no extension, a second candidate is
    /// also yielded with TaxonomyFileExtension appended.
    /// </summary>
    private static IEnumerable<string> GetCandidatePaths(string selected)
    {
        var seenPaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string path in EnumerateCandidateFiles(selected))
        {
            string currentPath;
            try
            {
                currentPath = Path.GetFullPath(path);
            }
            catch
            {
                continue;
            }

            if (seenPaths.Add(currentPath))
            {
                yield return currentPath;
            }

            if (!string.IsNullOrWhiteSpace(Path.GetExtension(currentPath))) continue;
            string withExtension = string.Concat(currentPath, TaxonomyFileExtension);
            if (seenPaths.Add(withExtension))
            {
                yield return withExtension;
            }
        }
    }

    /// <summary>
    /// Ranks are numbered 1 to 7, from Kingdom to Species.
    /// </summary>
    private enum TaxonRank
    {
        Kingdom = 1,
        Phylum = 2,
        Class = 3,
        Order = 4,
        Family = 5,
        Genus = 6,
        Species = 7
    }
    private static class CharFunctionCache
    {
        public static System.Func<char, bool> CharTest;
        public static System.Func<char, char> CharMapper;
    }
    /// <summary>
    /// A mutable struct that holds x positions, a top, a row and the value and percent sizes for
    /// laying out one column.
    /// </summary>
    private struct ColumnLayout
    {
        public int xLabel;
        public int Top;
        public ScientificClassificationControl Owner;
        public int xValue;
        public int row;
        public System.Drawing.Size valueSize;
        public int xPercent;
        public System.Drawing.Size percentSize;
    }
}

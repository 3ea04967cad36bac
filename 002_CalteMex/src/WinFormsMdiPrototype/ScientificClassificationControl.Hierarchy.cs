/*
 * Drives the taxon picker: six cascading dropdowns from kingdom down to species, a quick-search
 * box with a ranked suggestion list, and the loading and caching of the taxonomy data behind both.
 * Each Refresh*Options method fills one level from the parent level's selected key and empties
 * every level below it, with _updatingHierarchy raised for the whole rebuild. Taxonomy data is
 * built once per source in the static TaxonomySearchDataCache, keyed by collection path
 * generation, profile, file path, last write time and length. A loaded PreparedChoices is then
 * copied into the instance fields by ApplyTaxonomySnapshot. Quick search ranks _searchChoices for
 * the suggestion list and applies a chosen taxon through ApplyTaxonSelection and
 * RaiseHierarchyChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// SelectionChangeCommitted is used rather than SelectedIndexChanged because WinForms
        /// raises it only for user changes, so the programmatic refills in the Refresh*Options
        /// methods do not re-enter these handlers.
        /// </summary>
        private void WireHierarchyEvents()
        {
            val_Kingdom.SelectionChangeCommitted += this.OnKingdomValueChanged;
            val_Phylum.SelectionChangeCommitted += this.OnPhylumValueChanged;
            val_Class.SelectionChangeCommitted += this.OnClassValueChanged;
            val_Order.SelectionChangeCommitted += this.OnOrderValueChanged;
            val_Family.SelectionChangeCommitted += this.OnFamilyValueChanged;
            val_Genus.SelectionChangeCommitted += this.OnGenusValueChanged;
        }
        /// <summary>
        /// Filters phyla by the kingdom's selected key and empties class through species, because
        /// any choice there belonged to the previous kingdom.
        /// </summary>
        private void RefreshPhylumOptions()
        {
            // The flag stays raised for the whole rebuild and is cleared in finally, so it is
            // reset even if one of the ConfigureTaxonDropdown calls throws.
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Phylum, FilterByParentKey(_phyla, SelectedTaxonKeyOrNull(val_Kingdom)));
                ConfigureTaxonDropdown(val_Class, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Order, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Family, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Genus, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            // Runs only after the flag is cleared and the try block has finished, so it sees the
            // rebuilt dropdowns.
            RefreshAllCertaintyStates();
        }
        /// <summary>
        /// Same pattern one level down: classes are filtered by the selected phylum, and order,
        /// family, genus and species are emptied.
        /// </summary>
        private void RefreshClassOptions()
        {
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Class, FilterByParentKey(_classes, SelectedTaxonKeyOrNull(val_Phylum)));
                ConfigureTaxonDropdown(val_Order, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Family, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Genus, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            RefreshAllCertaintyStates();
        }
        /// <summary>
        /// Orders are filtered by the selected class, and the three levels below are emptied.
        /// </summary>
        private void RefreshOrderOptions()
        {
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Order, FilterByParentKey(_orders, SelectedTaxonKeyOrNull(val_Class)));
                ConfigureTaxonDropdown(val_Family, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Genus, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            RefreshAllCertaintyStates();
        }
        /// <summary>
        /// Families are filtered by the selected order, and genus and species are emptied.
        /// </summary>
        private void RefreshFamilyOptions()
        {
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Family, FilterByParentKey(_families, SelectedTaxonKeyOrNull(val_Order)));
                ConfigureTaxonDropdown(val_Genus, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            RefreshAllCertaintyStates();
        }
        /// <summary>
        /// Genera are filtered by the selected family, and only species is emptied.
        /// </summary>
        private void RefreshGenusOptions()
        {
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Genus, FilterByParentKey(_genera, SelectedTaxonKeyOrNull(val_Family)));
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            RefreshAllCertaintyStates();
        }
        /// <summary>
        /// The lowest level: species are filtered by the selected genus, and there is nothing below
        /// to clear.
        /// </summary>
        private void RefreshSpeciesOptions()
        {
            this._updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Species, FilterByParentKey(_species, SelectedTaxonKeyOrNull(val_Genus)));
                ApplyAutoCompleteValues();
                ApplyRequiredMarkers();
            }
            finally
            {
                _updatingHierarchy = false;
            }
            RefreshAllCertaintyStates();
        }
        private void WireSearchButton()
        {
            btnTaxonSearch.Click += this.OnHierarchyChangedAsync;
            _tip.SetToolTip(btnTaxonSearch, ToolTipTextFormatter.Wrap("Apply the taxon entered in the search box, or open the advanced search when no unique match is found.", 72));
        }
        private void WireQuickSearch()
        {
            // The delay is clamped to at least 100 ms. A setting of 0 or 50 gives 100, and 300
            // stays 300.
            _taxonQuickSearchTimer = new System.Windows.Forms.Timer(components)
            {
                Interval = Math.Max(100, _runtimeSettings.QuickSearchDelayMilliseconds)
            };
            _taxonQuickSearchTimer.Tick += this.OnTimerTickAsync;
            txtTaxonQuickSearch.TextChanged += this.OnQuickSearchTextChangedAsync;
            txtTaxonQuickSearch.Enter += this.OnSearchCommitAsync;
            txtTaxonQuickSearch.Leave += this.OnFocusCheckPosted;
            _taxonSuggestionList.MouseClick += this.OnSuggestionMouseDown;
            txtTaxonQuickSearch.KeyDown += this.OnQuickSearchKeyDownAsync;
            _tip.SetToolTip(txtTaxonQuickSearch, ToolTipTextFormatter.Wrap("Type a taxon name, then choose from the available taxa. The selected hierarchy is filled automatically.", 72));
        }
        /// <summary>
        /// Rebuilds the suggestion popup from the current text. It does nothing in free-text mode
        /// or when the list is gone, and it hides the list for an empty query or when no choices
        /// are loaded yet.
        /// </summary>
        private void RefreshSuggestions()
        {
            if (_taxonSuggestionList == null || _taxonSuggestionList.IsDisposed || _isFreeTextMode)
            {
                return;
            }
            string query = txtTaxonQuickSearch.Text.Trim();
            if (query.Length == 0 || _searchChoices.Count == 0)
            {
                HideSuggestions();
                return;
            }
            // Keeps only choices with a positive score and removes duplicate item keys
            // case-insensitively, keeping the first in _searchChoices order. It then sorts by
            // ascending score, so a smaller positive score ranks higher, then by display text,
            // then by higher rank value, and keeps at most 12.
            List<TaxonChoice> matches = _searchChoices
                .Where(x => ScoreMatch(x.SearchText, query) > 0)
                .GroupBy(x => x.Item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .OrderBy(x => ScoreMatch(x.SearchText, query))
                .ThenBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(x => x.Rank)
                .Take(12)
                .ToList();
            // Cleared before BeginUpdate: Mono's ListBox keeps its scrolled top row through a clear
            // inside an update and then paints past the end of a shorter list.
            _taxonSuggestionList.Items.Clear();
            _taxonSuggestionList.BeginUpdate();
            try
            {
                foreach (TaxonChoice match in matches)
                {
                    _ = _taxonSuggestionList.Items.Add(match);
                }
                // The top match is preselected, so ApplySelectedSuggestion can take it from
                // SelectedItem without the user moving through the list.
                _taxonSuggestionList.SelectedIndex = matches.Count > 0 ? 0 : -1;
            }
            finally
            {
                _taxonSuggestionList.EndUpdate();
            }
            _taxonSuggestionList.Visible = matches.Count > 0;
            if (_taxonSuggestionList.Visible)
            {
                // The height is items times ItemHeight plus 4, clamped to 30..216. With 3 items at
                // 15 px it is 49, 12 items at 20 px give 244 and are capped at 216, and 1 item at
                // 13 px gives 17 and is raised to 30.
                _taxonSuggestionList.Height = Math.Min(216, Math.Max(30, matches.Count * _taxonSuggestionList.ItemHeight + 4));
                _taxonSuggestionList.BringToFront();
            }
        }
        /// <summary>
        /// Applies the highlighted suggestion. The entry from _byKey is preferred over the
        /// suggestion's own item, so the hierarchy is filled from the loaded taxonomy's instance
        /// whenever the key is known.
        /// </summary>
        private void ApplySelectedSuggestion()
        {
            TaxonChoice selectedSuggestion = _taxonSuggestionList.SelectedItem as TaxonChoice;
            if (selectedSuggestion == null)
            {
                return;
            }
            TaxonItem selectedSuggestedItem = _byKey.TryGetValue(selectedSuggestion.Item.Key, out TaxonItem storedSuggestedItem)
                ? storedSuggestedItem
                : selectedSuggestion.Item;

            // While this flag is set, TryApplyQuickSearchMatch returns false at once, so writing
            // the text below cannot start a second match-and-apply.
            this._applyingQuickTaxonSearch = true;
            try
            {
                txtTaxonQuickSearch.Text = selectedSuggestion.Item.Name ?? selectedSuggestion.Item.Display;
                // Moves the caret to the end of the replaced text so further typing appends.
                txtTaxonQuickSearch.SelectionStart = txtTaxonQuickSearch.TextLength;
                ApplyTaxonSelection(selectedSuggestedItem);
                // Recorded so TryApplyQuickSearchMatch later sees the same taxon as already
                // applied and does not raise the change again.
                _lastAppliedQuickTaxonKey = selectedSuggestedItem.Key;
                RaiseHierarchyChanged();
            }
            finally
            {
                // Clearing the flag, hiding the popup and refocusing the box run in finally, so
                // they happen even if applying the selection throws.
                this._applyingQuickTaxonSearch = false;
                HideSuggestions();
                txtTaxonQuickSearch.Focus();
            }
        }
        private void HideSuggestions()
        {
            if (_taxonSuggestionList != null && !_taxonSuggestionList.IsDisposed)
            {
                _taxonSuggestionList.Visible = false;
            }
        }
        /// <summary>
        /// Installs prepared search choices without touching the dropdown data. It does nothing
        /// once the control is disposed.
        /// </summary>
        private void ApplySearchChoices(PreparedChoices prepared, ChoiceSearchSource request)
        {
            if (IsDisposed)
            {
                return;
            }
            _searchChoices = prepared.SearchChoices.ToList();
            // Storing the cache key makes IsSearchChoicesCurrentFor true for this request until
            // another source is applied.
            _searchChoicesReadySourceKey = request.CacheKey;
            ApplyAutoCompleteValues(prepared.AutoCompleteValues);
            UpdateQuickSearchPlaceholder(false);
        }
        private bool IsSearchChoicesCurrentFor(ChoiceSearchSource request)
        {
            return string.Equals(_searchChoicesReadySourceKey, request.CacheKey, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// All five source facts must match. A file rewritten in place changes its write ticks or
        /// length, and a changed data path changes the generation, so either makes the loaded
        /// taxonomy count as stale.
        /// </summary>
        private bool IsTaxonomyLoadedFor(ChoiceSearchSource request)
        {
            return _collectionPathGeneration == request.CollectionPathGeneration
                && string.Equals(_loadedTaxonomyProfile, request.Profile, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_loadedTaxonomyFile, request.FilePath, StringComparison.OrdinalIgnoreCase)
                && _loadedTaxonomyLastWriteUtcTicks == request.LastWriteUtcTicks
                && _loadedTaxonomyLength == request.Length;
        }
        /// <summary>
        /// When unavailable is set it wins over the loading state. Otherwise the box shows either
        /// the loading text or the configured placeholder.
        /// </summary>
        private void UpdateQuickSearchPlaceholder(bool showLoadingState, bool unavailable = false)
        {
            if (txtTaxonQuickSearch == null || txtTaxonQuickSearch.IsDisposed)
            {
                return;
            }
            if (unavailable)
            {
                txtTaxonQuickSearch.PlaceholderText = "Taxonomy search unavailable";
                return;
            }
            txtTaxonQuickSearch.PlaceholderText = showLoadingState ? "Loading taxonomy..." : _runtimeSettings.QuickSearchPlaceholderText;
        }
        private Task<PreparedChoices> GetSearchDataAsync(ChoiceSearchSource request)
        {
            // GetOrAdd may run its factory more than once under contention, but only the stored
            // Lazy's Value is read. ExecutionAndPublication then starts a single Task.Run per key,
            // which all callers share.
            return TaxonomySearchDataCache.GetOrAdd(request.CacheKey, (string _) => new Lazy<Task<PreparedChoices>>(() => Task.Run(() => LoadSearchData(request)), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }
        /// <summary>
        /// Runs on a thread-pool thread. A blank or missing path yields an empty document instead
        /// of an exception, and both branches normalize before the choices are built.
        /// </summary>
        private static PreparedChoices LoadSearchData(ChoiceSearchSource request)
        {
            UnifiedTaxonomyDocument document;
            if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
            {
                document = new UnifiedTaxonomyDocument();
                document.Normalize();
            }
            else
            {
                document = TaxonomyJsonLoader.LoadDocument(request.FilePath);
                document.Normalize();
            }
            return PreparedChoices.Create(document);
        }
        /// <summary>
        /// Synchronous peek that never starts a load. It returns false when the key is absent, the
        /// Lazy has not been evaluated, or the task is still running, faulted or canceled.
        /// </summary>
        private static bool TryGetCachedSearchData(ChoiceSearchSource request, out PreparedChoices prepared)
        {
            prepared = null;
            if (!TaxonomySearchDataCache.TryGetValue(request.CacheKey, out Lazy<Task<PreparedChoices>> lazyTask) || !lazyTask.IsValueCreated)
            {
                return false;
            }
            Task<PreparedChoices> cachedTask = lazyTask.Value;
            if (!cachedTask.IsCompletedSuccessfully)
            {
                return false;
            }
            prepared = cachedTask.Result;
            return true;
        }
        private static void CacheSearchData(ChoiceSearchSource request, PreparedChoices prepared)
        {
            // Replaces any entry for the key with an already-completed task, so a later
            // GetSearchDataAsync for this key returns the given snapshot without reading the file.
            TaxonomySearchDataCache[request.CacheKey] = new Lazy<Task<PreparedChoices>>(() => Task.FromResult(prepared), LazyThreadSafetyMode.ExecutionAndPublication);
        }
        /// <summary>
        /// The level lists are taken by reference from the snapshot. The name dictionaries are
        /// rebuilt with case-insensitive comparers, and the search choices are copied into a new
        /// list.
        /// </summary>
        private void ApplyTaxonomySnapshot(PreparedChoices prepared, ChoiceSearchSource request, bool applyCurrentStateAfterLoad)
        {
            _taxonomyDocument = prepared.Document;
            _kingdoms = prepared.Kingdoms;
            _phyla = prepared.Phyla;
            _classes = prepared.Classes;
            _orders = prepared.Orders;
            _families = prepared.Families;
            _genera = prepared.Genera;
            _species = prepared.Species;
            // _byKey and _rankByKey are cleared and refilled in place rather than replaced, so the
            // existing dictionary instances stay in use.
            _byKey.Clear();
            foreach (KeyValuePair<string, TaxonItem> item in prepared.ByKey)
            {
                _byKey[item.Key] = item.Value;
            }
            _rankByKey.Clear();
            foreach (KeyValuePair<string, TaxonRank> item in prepared.RankByKey)
            {
                _rankByKey[item.Key] = item.Value;
            }
            _kingdomByName = new Dictionary<string, TaxonItem>(prepared.KingdomByName, StringComparer.OrdinalIgnoreCase);
            _phylumByName = new Dictionary<string, TaxonItem>(prepared.PhylumByName, StringComparer.OrdinalIgnoreCase);
            _classByName = new Dictionary<string, TaxonItem>(prepared.ClassByName, StringComparer.OrdinalIgnoreCase);
            _orderByName = new Dictionary<string, TaxonItem>(prepared.OrderByName, StringComparer.OrdinalIgnoreCase);
            _familyByName = new Dictionary<string, TaxonItem>(prepared.FamilyByName, StringComparer.OrdinalIgnoreCase);
            _genusByName = new Dictionary<string, TaxonItem>(prepared.GenusByName, StringComparer.OrdinalIgnoreCase);
            _speciesByName = new Dictionary<string, TaxonItem>(prepared.SpeciesByName, StringComparer.OrdinalIgnoreCase);
            _searchChoices = prepared.SearchChoices.ToList();
            _searchChoicesReadySourceKey = request.CacheKey;
            // These source fields are what IsTaxonomyLoadedFor compares against, so they are
            // written together with the data they describe.
            _loadedTaxonomyFile = request.FilePath;
            _loadedTaxonomyProfile = request.Profile;
            _loadedTaxonomyLastWriteUtcTicks = request.LastWriteUtcTicks;
            _loadedTaxonomyLength = request.Length;
            _collectionPathGeneration = request.CollectionPathGeneration;
            ApplyAutoCompleteValues(prepared.AutoCompleteValues);
            // When the flag is false the data is swapped but the dropdowns keep their current
            // items.
            if (applyCurrentStateAfterLoad)
            {
                ResetTaxonomyDropdowns();
            }
        }
        /// <summary>
        /// Packs the current state back into a PreparedChoices. The dictionaries and search list
        /// are copied, the level lists are passed by reference, and the name index is rebuilt from
        /// _searchChoices.
        /// </summary>
        private PreparedChoices CreateTaxonomySnapshot()
        {
            return new PreparedChoices(_taxonomyDocument, _kingdoms, _phyla, _classes, _orders, _families, _genera, _species, new Dictionary<string, TaxonItem>(_byKey, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonRank>(_rankByKey, StringComparer.OrdinalIgnoreCase), _searchChoices.ToList(), new Dictionary<string, TaxonItem>(_kingdomByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_phylumByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_classByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_orderByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_familyByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_genusByName, StringComparer.OrdinalIgnoreCase), new Dictionary<string, TaxonItem>(_speciesByName, StringComparer.OrdinalIgnoreCase), BuildNameIndex(_searchChoices));
        }
        /// <summary>
        /// Describes which taxonomy source a record needs. A record with a null profile is compared
        /// as an empty profile.
        /// </summary>
        private static ChoiceSearchSource BuildLoadRequest(MuseumSpecimenRecord record, RecordSourceChangeInfo changeInfo)
        {
            string profile = GetTaxonomyProfileName(record);
            string filePath;
            long lastWriteUtcTicks;
            long length;
            long collectionPathGeneration = CollectionDataPathProvider.Generation;
            RecordSourceSignature sourceSignature = changeInfo.Current;
            // When the change info's current signature names the same profile, its file, stamp and
            // generation are used as given. The file is resolved and stamped afresh only if the
            // signature has no path.
            if (sourceSignature != null && string.Equals(sourceSignature.TaxonomyProfile, profile ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                profile = NormalizeSourceText(sourceSignature.TaxonomyProfile);
                filePath = NormalizeSourceText(sourceSignature.TaxonomyFile);
                lastWriteUtcTicks = sourceSignature.TaxonomyLastWriteUtcTicks;
                length = sourceSignature.TaxonomyLength;
                collectionPathGeneration = sourceSignature.CollectionPathGeneration;
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    filePath = ResolveTaxonomyFile(profile);
                    (lastWriteUtcTicks, length) = GetFileStamp(filePath);
                }
            }
            else
            {
                filePath = ResolveTaxonomyFile(profile);
                (lastWriteUtcTicks, length) = GetFileStamp(filePath);
            }
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                try
                {
                    // Makes the path absolute so equal files give equal cache keys. If GetFullPath
                    // throws, the path is kept as it was.
                    filePath = Path.GetFullPath(filePath);
                }
                catch
                {
                }
            }
            return new ChoiceSearchSource(BuildCacheKey(profile, filePath, lastWriteUtcTicks, length, collectionPathGeneration), profile, filePath, lastWriteUtcTicks, length, collectionPathGeneration);
        }
        /// <summary>
        /// Joins the parts with "|" in the order generation, profile, path, ticks, length.
        /// Generation 3, ticks 100 and length 2048 give "3|&lt;profile&gt;|&lt;path&gt;|100|2048",
        /// so a change to any part gives a new key and a fresh load.
        /// </summary>
        private static string BuildCacheKey(string profile, string filePath, long lastWriteUtcTicks, long length, long collectionPathGeneration)
        {
            return string.Join("|", new object[] { collectionPathGeneration, NormalizeTaxonName(profile), NormalizeTaxonName(filePath), lastWriteUtcTicks, length });
        }

        /// <summary>
        /// Turns off the TextBox's built-in autocomplete entirely, since suggestions come from the
        /// custom list. The list is refreshed only while the box has focus.
        /// </summary>
        private void ApplyAutoCompleteValues(IReadOnlyCollection<string> preparedValues = null)
        {
            if (txtTaxonQuickSearch == null || txtTaxonQuickSearch.IsDisposed)
            {
                return;
            }
            txtTaxonQuickSearch.AutoCompleteMode = AutoCompleteMode.None;
            txtTaxonQuickSearch.AutoCompleteSource = AutoCompleteSource.None;
            txtTaxonQuickSearch.AutoCompleteCustomSource = null;
            if (txtTaxonQuickSearch.Focused)
            {
                RefreshSuggestions();
            }
        }
        /// <summary>
        /// Flattens all search terms, drops blanks, trims, removes duplicates case-insensitively
        /// and sorts. For " Felis", "felis" and "Canis" the result is "Canis", "Felis".
        /// </summary>
        private static string[] BuildNameIndex(IEnumerable<TaxonChoice> values)
        {
            return values.SelectMany(x => x.SearchTerms).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Returns true when a match was found, whether it is applied now or was applied before. It
        /// returns false in free-text mode, while the UI is loading, during another apply, or when
        /// nothing matches.
        /// </summary>
        private bool TryApplyQuickSearchMatch(bool isFinalAttempt)
        {
            if (_isFreeTextMode || _loadingUi || _applyingQuickTaxonSearch)
            {
                return false;
            }
            string query = txtTaxonQuickSearch.Text.Trim();
            // A query shorter than the configured minimum is ignored: with a minimum of 3, "Fe"
            // returns false. Empty choices or an empty key map also stop it.
            if (query.Length < _runtimeSettings.QuickSearchMinimumCharacters || _searchChoices.Count == 0 || _byKey.Count == 0)
            {
                return false;
            }
            TaxonChoice choice = FindBestMatchingChoice(query, isFinalAttempt);
            if (choice == null)
            {
                return false;
            }
            // Returns true without reapplying, so text that keeps resolving to the same taxon does
            // not raise repeated hierarchy changes.
            if (string.Equals(_lastAppliedQuickTaxonKey, choice.Item.Key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            TaxonItem selectedSuggestedItem = _byKey.TryGetValue(choice.Item.Key, out TaxonItem storedSuggestedItem)
                ? storedSuggestedItem
                : choice.Item;

            this._applyingQuickTaxonSearch = true;
            try
            {
                ApplyTaxonSelection(selectedSuggestedItem);
                _lastAppliedQuickTaxonKey = selectedSuggestedItem.Key;
                // Unlike ApplySelectedSuggestion, the search text is left as typed, and only the
                // popup is hidden and the change raised.
                HideSuggestions();
                RaiseHierarchyChanged();
            }
            finally
            {
                this._applyingQuickTaxonSearch = false;
            }
            return true;
        }
    }
}

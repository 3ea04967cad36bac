/*
 * Resolves typed taxon queries to a single choice, applies a chosen taxon across the seven rank
 * dropdowns, and keeps each rank's certainty box in step with whether that rank has a value. A
 * selected TaxonItem goes through BuildAncestorChain, which follows ParentKey links via _byKey.
 * ApplyTaxonSelection then fills the dropdowns from Kingdom to Species, filtering each level by
 * the key chosen one level up. The shared _updatingHierarchy flag silences certainty refreshes and
 * hierarchy notifications while the dropdowns are rebuilt, so certainty states are refreshed once
 * afterwards. Other members wire combo, text and hover handlers, show rank tooltips, open and
 * summarise the additional taxonomic assignments, and clear timers and pending search state on
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Runs up to three stages over _searchChoices and returns null whenever the query stays
        /// ambiguous. Stage one takes any choice whose Matches accepts the query. Stage two takes a
        /// name or display containing the query, but only if exactly one distinct name remains.
        /// Stage three, allowed only by allowContainsFallback, takes a Contains match, again only
        /// if there is exactly one. For example, "fel" hitting both "Felis" and "Felidae" fails
        /// stage two and, without the fallback, yields null.
        /// </summary>
        private TaxonChoice? FindBestMatchingChoice(string query, bool allowContainsFallback)
        {
            // Prefer exact name matches first
            var ranked = _searchChoices
                .Where(c => c.Matches(query))
                .OrderByDescending(c => c.Rank)
                .ThenBy(c => c.Item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The highest Rank wins. Ties are broken by name, ignoring case.
            if (ranked.Count > 0)
                return ranked[0];

            // Group by name, keep the first of each group
            var grouped = _searchChoices
                .Where(c => ContainsText(c.Item.Name, query) || ContainsText(c.Item.Display, query))
                .GroupBy(c => c.Item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(c => c.Item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(c => c.Rank)
                .ToList();
            // Choices whose names differ only in case collapse into one group. So "Felis" and
            // "felis" count as a single candidate here and are accepted.
            if (grouped.Count == 1)
                return grouped[0];

            // An empty or multi-name result from stage two ends here when the contains fallback is
            // not allowed.
            if (!allowContainsFallback)
                return null;

            // Fallback: start with contains
            var fallbackRanked = _searchChoices
                .Where(c => c.Contains(query))
                .OrderBy(c => MatchStrengthForSearch(c, query))
                .ThenBy(c => c.Item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(c => c.Rank)
                .ToList();
            // Several contains matches also give null, so the ordering above never picks between
            // them.
            return fallbackRanked.Count == 1 ? fallbackRanked[0] : null;
        }

        /// <summary>
        /// Gives a sort key for a choice, where lower means stronger. Exact matches beat prefixes,
        /// prefixes beat substrings, and at each level Name beats Display. For example, query "fel"
        /// against Name "Felidae" returns 2, and a choice matching on neither field returns 6.
        /// </summary>
        private static int MatchStrengthForSearch(TaxonChoice choice, string query)
        {
            if (string.Equals(choice.Item.Name, query, StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(choice.Item.Display, query, StringComparison.OrdinalIgnoreCase)) return 1;
            if (PrefixMatches(choice.Item.Name, query)) return 2;
            if (PrefixMatches(choice.Item.Display, query)) return 3;
            if (ContainsText(choice.Item.Name, query)) return 4;
            if (ContainsText(choice.Item.Display, query)) return 5;
            return 6;
        }

        /// <summary>
        /// A null, empty or whitespace source never matches. Comparison ignores case.
        /// </summary>
        private static bool PrefixMatches(string? source, string value) =>
            !string.IsNullOrWhiteSpace(source) && source.StartsWith(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Same blank-source rule as PrefixMatches, but the value may appear anywhere in the
        /// source.
        /// </summary>
        private static bool ContainsText(string? source, string value) =>
            !string.IsNullOrWhiteSpace(source) && source.Contains(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the modal browser, passing BuildAncestorChain as the lineage builder and the
        /// optional query as the starting text. Cancelling, or confirming with nothing selected,
        /// leaves the dropdowns untouched.
        /// </summary>
        private void ShowSearchDialog(string? query = null)
        {
            using var browser = new ChoiceSearchDialog(
                _searchChoices,
                _kingdoms,
                BuildAncestorChain,
                _rankByKey,
                query);

            if (browser.ShowDialog(this) == DialogResult.OK && browser.SelectedChoice != null)
            {
                ApplyTaxonSelection(browser.SelectedChoice.Item);
                // Runs after ApplyTaxonSelection has cleared _updatingHierarchy, so this
                // notification is not suppressed.
                RaiseHierarchyChanged();
            }
        }

        // ApplyTaxonSelection
        // Input: A taxon item selected by a user (the deepest selected taxonomy item)
        // Output: Updates all hierarchy combo boxes for the selected taxon and refreshes the certainty controls
        // Constraints: Walks the parent chain upward and populates all seven taxonomy levels
        private void ApplyTaxonSelection(TaxonItem taxon)
        {
            // The lineage is ordered root first, with the selected taxon last.
            var lineage = BuildAncestorChain(taxon);
            // Keys each ancestor by its mapped rank. If two ancestors map to the same rank, the
            // one nearer the root is kept.
            var byRank = lineage
                .GroupBy(item => MapTaxonItem(item))
                .ToDictionary(g => g.Key, g => g.First());

            // Dropdown changes below fire selection events. While this flag is set,
            // RefreshCertaintyState and RaiseHierarchyChanged return immediately for them.
            _updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Kingdom, _kingdoms);
                // Each level's selection supplies the parent key for the next level's filter, so
                // the steps must run from Kingdom down to Species.
                var kingdom = SelectTaxonByKey(val_Kingdom, byRank.TryGetValue(TaxonRank.Kingdom, out var k) ? k.Key : null);

                var allPhyla = _phyla;
                var phyla = FilterByParentKey(allPhyla, kingdom?.Key);
                ConfigureTaxonDropdown(val_Phylum, phyla);
                var phylum = SelectTaxonByKey(val_Phylum, byRank.TryGetValue(TaxonRank.Phylum, out var p) ? p.Key : null);

                var allClasses = _classes;
                var classes = FilterByParentKey(allClasses, phylum?.Key);
                ConfigureTaxonDropdown(val_Class, classes);
                var className = SelectTaxonByKey(val_Class, byRank.TryGetValue(TaxonRank.Class, out var c) ? c.Key : null);

                var allOrders = _orders;
                var orders = FilterByParentKey(allOrders, className?.Key);
                ConfigureTaxonDropdown(val_Order, orders);
                var order = SelectTaxonByKey(val_Order, byRank.TryGetValue(TaxonRank.Order, out var o) ? o.Key : null);

                var families = FilterByParentKey(_families, order?.Key);
                ConfigureTaxonDropdown(val_Family, families);
                var family = SelectTaxonByKey(val_Family, byRank.TryGetValue(TaxonRank.Family, out var f) ? f.Key : null);

                var genera = FilterByParentKey(_genera, family?.Key);
                ConfigureTaxonDropdown(val_Genus, genera);
                var genus = SelectTaxonByKey(val_Genus, byRank.TryGetValue(TaxonRank.Genus, out var g) ? g.Key : null);

                var species = FilterByParentKey(_species, genus?.Key);
                ConfigureTaxonDropdown(val_Species, species);
                SelectTaxonByKey(val_Species, byRank.TryGetValue(TaxonRank.Species, out var s) ? s.Key : null);

                // Required markers are refreshed while the flag is still set, after every dropdown
                // has its final items.
                ApplyRequiredMarkers();
            }
            finally
            {
                // Clearing the flag in finally matters: if a step throws, later certainty
                // refreshes and hierarchy notifications would otherwise stay disabled.
                _updatingHierarchy = false;
            }

            // These run only after the flag is cleared; RefreshCertaintyState would skip every
            // rank while it was still set.
            RefreshAllCertaintyStates();
            PopulateCheckBoxesFromCombos();
            RefreshTaxonomyProfileControls();
        }

        /// <summary>
        /// Walks from the given taxon up through ParentKey lookups in _byKey, then reverses the
        /// list so the root comes first. A full Species-to-Kingdom chain gives seven items with the
        /// kingdom at index 0. The visited set stops at a repeated key, and the guard caps the walk
        /// at 20 items.
        /// </summary>
        private List<TaxonItem> BuildAncestorChain(TaxonItem taxon)
        {
            var list = new List<TaxonItem>(8);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var current = taxon;
            var guard = 0;
            while (current != null && guard < 20)
            {
                guard++;
                // Only non-blank keys are tracked, so a repeated blank-key item is stopped only by
                // the guard.
                if (!string.IsNullOrWhiteSpace(current.Key) && !visited.Add(current.Key))
                    break;

                list.Add(current);
                // The walk ends at a blank ParentKey or at a parent key that _byKey does not know;
                // TryGetValue also moves current to the parent.
                if (string.IsNullOrWhiteSpace(current.ParentKey) || !_byKey.TryGetValue(current.ParentKey, out current))
                    break;
            }

            list.Reverse();
            return list;
        }

        /// <summary>
        /// A blank key, or one missing from _rankByKey, falls back to Species.
        /// </summary>
        private TaxonRank GetRank(TaxonItem taxon)
        {
            if (!string.IsNullOrWhiteSpace(taxon.Key) && _rankByKey.TryGetValue(taxon.Key, out var rank))
                return rank;

            return TaxonRank.Species;
        }

        /// <summary>
        /// Finds the source by reference among the seven rank combos and returns the name of its
        /// certainty property. Any other control gives null.
        /// </summary>
        private static string? CertaintyFieldName(
            System.Windows.Forms.ComboBox source,
            System.Windows.Forms.ComboBox kingdomCombo,
            System.Windows.Forms.ComboBox phylumCombo,
            System.Windows.Forms.ComboBox classCombo,
            System.Windows.Forms.ComboBox orderCombo,
            System.Windows.Forms.ComboBox familyCombo,
            System.Windows.Forms.ComboBox genusCombo,
            System.Windows.Forms.ComboBox speciesCombo)
        {
            if (ReferenceEquals(source, kingdomCombo))
                return nameof(ScientificClassification.KingdomCertainty);
            if (ReferenceEquals(source, phylumCombo))
                return nameof(ScientificClassification.PhylumCertainty);
            if (ReferenceEquals(source, classCombo))
                return nameof(ScientificClassification.ClassCertainty);
            if (ReferenceEquals(source, orderCombo))
                return nameof(ScientificClassification.OrderCertainty);
            if (ReferenceEquals(source, familyCombo))
                return nameof(ScientificClassification.FamilyCertainty);
            if (ReferenceEquals(source, genusCombo))
                return nameof(ScientificClassification.GenusCertainty);
            if (ReferenceEquals(source, speciesCombo))
                return nameof(ScientificClassification.SpeciesCertainty);

            return null;
        }

        /// <summary>
        /// Clears the stored certainty for the rank that owns the combo by writing null through
        /// SetCertaintyValue. It does nothing when there is no classification model or when the
        /// combo is not a rank combo.
        /// </summary>
        private void SaveCertaintyField(System.Windows.Forms.ComboBox source)
        {
            var model = GetScientificClassification();
            if (model == null)
                return;

            var propertyName = CertaintyFieldName(
                source,
                val_Kingdom,
                val_Phylum,
                val_Class,
                val_Order,
                val_Family,
                val_Genus,
                val_Species);

            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            // The blank check above guarantees propertyName is not null here.
            SetCertaintyValue(model, propertyName!, null);
        }

        // RefreshCertaintyState
        // Input: A hierarchy combo and its paired certainty control
        // Output: Enables the certainty control with a default value when the level has a value; otherwise clears and disables it and clears the stored certainty
        // Constraints: Skipped while the hierarchy is being updated
        private void RefreshCertaintyState(ComboBox combo, CertaintyBox certainty)
        {
            if (_updatingHierarchy) return;

            // In free-text mode a rank counts as filled when its text box has text. In dropdown
            // mode the combo must itself be enabled and have a selected taxon name.
            bool hasValue;
            if (_isFreeTextMode)
            {
                var tb = GetFreeTextControlForDropdown(combo);
                hasValue = tb != null && !string.IsNullOrWhiteSpace(tb.Text);
            }
            else
            {
                hasValue = IsOwnEnabled(combo) && !string.IsNullOrWhiteSpace(SelectedTaxonNameOrNull(combo));
            }

            if (!hasValue)
            {
                // Minimum drops to 0 while the box is disabled and returns to 1 once enabled, so
                // an enabled box never accepts zero.
                if (certainty.Minimum != 0)
                    certainty.Minimum = 0;

                certainty.NullableValue = null;
                certainty.Enabled = false;
                SaveCertaintyField(combo);
            }
            else
            {
                certainty.Enabled = true;
                if (certainty.Minimum != 1)
                    certainty.Minimum = 1;

                // A missing value, or a value of 1 or less, is replaced by the runtime default
                // clamped to the box's range. For example, a default of 0 becomes 1, and a default
                // above Maximum becomes Maximum.
                if (!certainty.NullableValue.HasValue || certainty.NullableValue.Value <= 1)
                {
                    var fallback = _runtimeSettings.DefaultCertaintyValue;
                    if (fallback < certainty.Minimum) fallback = certainty.Minimum;
                    if (fallback > certainty.Maximum) fallback = certainty.Maximum;
                    certainty.NullableValue = fallback;
                }
            }
        }

        /// <summary>
        /// Binds each rank combo to its own certainty box, in the same seven pairs that
        /// RefreshAllCertaintyStates uses.
        /// </summary>
        private void ApplyAllCertaintyStates()
        {
            BindRankCombo(val_Kingdom, val_KingdomCertainty);
            BindRankCombo(val_Phylum, val_PhylumCertainty);
            BindRankCombo(val_Class, val_ClassCertainty);
            BindRankCombo(val_Order, val_OrderCertainty);
            BindRankCombo(val_Family, val_FamilyCertainty);
            BindRankCombo(val_Genus, val_GenusCertainty);
            BindRankCombo(val_Species, val_SpeciesCertainty);
        }

        private void RefreshAllCertaintyStates()
        {
            RefreshCertaintyState(val_Kingdom, val_KingdomCertainty);
            RefreshCertaintyState(val_Phylum, val_PhylumCertainty);
            RefreshCertaintyState(val_Class, val_ClassCertainty);
            RefreshCertaintyState(val_Order, val_OrderCertainty);
            RefreshCertaintyState(val_Family, val_FamilyCertainty);
            RefreshCertaintyState(val_Genus, val_GenusCertainty);
            RefreshCertaintyState(val_Species, val_SpeciesCertainty);
        }

        /// <summary>
        /// Each call adds the handlers again with +=, so calling it twice would fire every handler
        /// twice.
        /// </summary>
        private void HookInputHandlers()
        {
            BindComboCommit(val_Kingdom);
            BindComboCommit(val_Phylum);
            BindComboCommit(val_Class);
            BindComboCommit(val_Order);
            BindComboCommit(val_Family);
            BindComboCommit(val_Genus);
            BindComboCommit(val_Species);

            val_CommonName.TextChanged += OnCommonNameChanged;
            val_IdentifiedBy.TextChanged += OnIdentifiedByChanged;
            val_CertaintyLevel.TextChanged += OnCertaintyLevelChanged;
        }

        /// <summary>
        /// Nothing happens during a hierarchy cascade or while the UI is loading. Otherwise the
        /// mode's dependent fields are synced, the profile controls refreshed, and the shared
        /// text-change handler runs with this control as sender.
        /// </summary>
        private void RaiseHierarchyChanged()
        {
            if (_updatingHierarchy || _loadingUi) return;
            if (_isFreeTextMode)
                SyncFreeTextFields();
            else
                PopulateCheckBoxesFromCombos();
            RefreshTaxonomyProfileControls();
            Generic_TextBox_TextChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Wires each free-text rank box to the TextChanged handler named for that rank.
        /// </summary>
        private void HookTextBoxHandlers()
        {
            txt_Kingdom.TextChanged += OnKingdomCertaintyChanged;
            txt_Phylum.TextChanged += OnPhylumCertaintyChanged;
            txt_Class.TextChanged += OnClassCertaintyChanged;
            txt_Order.TextChanged += OnOrderCertaintyChanged;
            txt_Family.TextChanged += OnFamilyCertaintyChanged;
            txt_Genus.TextChanged += OnGenusCertaintyChanged;
            txt_Species.TextChanged += OnSpeciesCertaintyChanged;
        }

        /// <summary>
        /// Adds hover and dropdown behaviour to each rank combo, then wires each combo's
        /// SelectedIndexChanged to the handler named for that rank.
        /// </summary>
        private void HookComboHandlers()
        {
            SetupComboHover(val_Kingdom);
            SetupComboHover(val_Phylum);
            SetupComboHover(val_Class);
            SetupComboHover(val_Order);
            SetupComboHover(val_Family);
            SetupComboHover(val_Genus);
            SetupComboHover(val_Species);

            val_Kingdom.SelectedIndexChanged += OnKingdomPercentChanged;
            val_Phylum.SelectedIndexChanged += OnPhylumPercentChanged;
            val_Class.SelectedIndexChanged += OnClassPercentChanged;
            val_Order.SelectedIndexChanged += OnOrderPercentChanged;
            val_Family.SelectedIndexChanged += OnFamilyPercentChanged;
            val_Genus.SelectedIndexChanged += OnGenusPercentChanged;
            val_Species.SelectedIndexChanged += OnSpeciesPercentChanged;
        }

        /// <summary>
        /// The tooltip appears on mouse enter. It stays visible while the list is dropped down,
        /// because MouseLeave returns early then. Opening the list starts search-choice preparation
        /// without awaiting it.
        /// </summary>
        private void SetupComboHover(ComboBox combo)
        {
            combo.MouseEnter += (_, _) => RefreshTooltipForCombo(combo);
            combo.MouseLeave += (_, _) =>
            {
                if (combo.DroppedDown)
                    return;

                _tip.Hide(combo);
                _currentTooltipText = null;
            };
            combo.DropDown += (_, _) =>
            {
                _ = QueueSearchChoicesPreparationAsync();
            };
        }

        /// <summary>
        /// Builds the tooltip text: a title line from Display (or Name if Display is blank), a
        /// blank line, a "Description:" line, and then the trimmed description or a placeholder. A
        /// null taxon gives an empty string. If both Display and Name are blank, the text starts
        /// with the blank line.
        /// </summary>
        private static string BuildTooltipText(TaxonItem? taxon)
        {
            if (taxon == null)
                return string.Empty;

            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(taxon.Display))
                lines.Add(taxon.Display.Trim());
            else if (!string.IsNullOrWhiteSpace(taxon.Name))
                lines.Add(taxon.Name.Trim());

            lines.Add(string.Empty);
            lines.Add("Description:");
            if (!string.IsNullOrWhiteSpace(taxon.Description))
                lines.Add(taxon.Description.Trim());
            else
                lines.Add("No description available.");

            return string.Join(Environment.NewLine, lines);
        }

        private void ConfigureAdditionalTaxaButton()
        {
            // Removing the handler before adding it keeps a single subscription even if this setup
            // runs more than once.
            btn_AdditionalTaxa.Click -= OpenAdditionalTaxaEditor;
            btn_AdditionalTaxa.Click += OpenAdditionalTaxaEditor;
            _tip.SetToolTip(
                btn_AdditionalTaxa,
                ToolTipTextFormatter.Wrap("View or edit intermediate ranks, clades, informal groups, and unranked classifications.", 72));
            CollectionReadOnlyUi.MarkViewOnly(btn_AdditionalTaxa);
            HtmlHelpService.SetContext(btn_AdditionalTaxa, HelpContextIds.AdditionalTaxonomicRanksAndClades);
        }

        /// <summary>
        /// Does nothing without a loaded model. Otherwise it refreshes the profile controls, makes
        /// sure the section exists, and opens the lineage editor on the section's own assignment
        /// list.
        /// </summary>
        private void OpenAdditionalTaxaEditor(object? sender, EventArgs e)
        {
            if (Model == null)
                return;

            RefreshTaxonomyProfileControls();
            var section = EnsureScientificClassification();
            // The list is created if missing, so the editor always starts from a list.
            section.AdditionalTaxonomicAssignments ??= new List<TaxonomicAssignment>();
            // Uses the lineage of the deepest recorded rank that is found in the taxonomy
            // document.
            var selectedLineage = ResolvePreferredLineage();
            using var editor = new TaxonomicLineageEditorForm(
                section.AdditionalTaxonomicAssignments,
                _taxonomyDocument,
                selectedLineage,
                IsCollectionReadOnly);
            // Each Applied event stores the accepted rows, refreshes the summary and queues a
            // save, not only when the dialog closes.
            var context = new AdditionalTaxaEditorContext { section = section, editor = editor, Owner = this };
            editor.Applied += context.OnAssignmentsAccepted;
            // Blocks until the editor closes, with the containing form as owner.
            editor.ShowDialog(FindForm());
            // Under Mono the window is disabled while the dialog is open, so the save queued by
            // Applied was dropped; it is queued again now that the window is enabled.
            if (context.applied)
                QueueAutoSave(false);
        }

        /// <summary>
        /// Normalizes the taxonomy document, then checks the recorded ranks from Species up to
        /// Kingdom. For each filled rank it looks for a taxon with the same rank key whose Name or
        /// Display equals the value, ignoring case. The first hit returns its lineage. For example,
        /// a blank Species and Genus "Felis" resolve to the lineage of Felis. An empty list is
        /// returned when there is no section or no match.
        /// </summary>
        private IReadOnlyList<TaxonItem> ResolvePreferredLineage()
        {
            _taxonomyDocument.Normalize();
            var section = GetScientificClassification();
            if (section == null)
                return Array.Empty<TaxonItem>();

            var selectedChoices = new[]
            {
                ("species", section.Species),
                ("genus", section.Genus),
                ("family", section.Family),
                ("order", section.Order),
                ("class", section.Class),
                ("phylum", section.Phylum),
                ("kingdom", section.Kingdom)
            };
            var allTaxa = _taxonomyDocument.GetAllTaxa();
            foreach (var choice in selectedChoices)
            {
                if (string.IsNullOrWhiteSpace(choice.Item2))
                    continue;

                var match = allTaxa.FirstOrDefault(item =>
                    string.Equals(item.RankKey, choice.Item1, StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(item.Name, choice.Item2, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Display, choice.Item2, StringComparison.OrdinalIgnoreCase)));
                if (match != null)
                    return _taxonomyDocument.ResolveLineage(match.Key);
            }

            return Array.Empty<TaxonItem>();
        }

        private void RefreshAdditionalTaxaSummary()
        {
            var section = GetScientificClassification();
            // Rows with a blank taxon name are left out of both the summary and the count.
            var rows = (section?.AdditionalTaxonomicAssignments ?? new List<TaxonomicAssignment>())
                .Where(item => !string.IsNullOrWhiteSpace(item.TaxonName))
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.TaxonName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (rows.Count == 0)
            {
                val_AdditionalTaxaSummary.Text = "None recorded";
                _tip.SetToolTip(
                    val_AdditionalTaxaSummary,
                    ToolTipTextFormatter.Wrap("No additional taxonomic ranks or clades are recorded.", 72));
            }
            else
            {
                // Up to three assignments are shown, then a count. For example, five rows give "A · B ·
                // C · 2 more...", while the tooltip lists all five.
                var preview = rows.Take(3).Select(item => item.DisplayText).ToArray();
                var suffix = rows.Count > 3 ? $" · {rows.Count - 3} more..." : string.Empty;
                val_AdditionalTaxaSummary.Text = string.Join(" · ", preview) + suffix;
                _tip.SetToolTip(
                    val_AdditionalTaxaSummary,
                    ToolTipTextFormatter.Wrap(string.Join(Environment.NewLine, rows.Select(item => item.DisplayText)), 72));
            }

            // The button label reflects whether the collection is read-only.
            btn_AdditionalTaxa.Text = IsCollectionReadOnly
                ? "View..."
                : "View or edit...";
        }

        /// <summary>
        /// The additional-taxa button stays enabled and in tab order even when read-only, so
        /// assignments can still be viewed. The summary is refreshed so the button label follows
        /// the new state.
        /// </summary>
        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            base.OnCollectionReadOnlyChanged(isReadOnly);
            btn_AdditionalTaxa.Enabled = true;
            btn_AdditionalTaxa.TabStop = true;
            RefreshAdditionalTaxaSummary();
        }

        private void ShowTooltip(Control source, string? tooltipText)
        {
            _currentTooltipText = tooltipText;
            // Reset any lingering tooltip, then show anchored below the box
            _tip.Hide(source);
            // The tooltip is anchored 8 pixels in and 6 pixels below the control's bottom edge,
            // and is shown for 15000 milliseconds.
            var x = 8;
            var y = source.Height + 6;
            _tip.Show(tooltipText, source, x, y, 15000);
        }

        /// <summary>
        /// When disposing, this bumps the search request generation, clears the pending search
        /// task, model and source, and stops the taxonomy profile and quick-search timers before
        /// disposing components. The base class is disposed in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _searchChoicesRequestGeneration++;
                _searchChoicesLoadTask = null;
                _queuedSearchModel = null;
                _queuedSearchSource = null;
                _taxonomyProfileRefreshTimer?.Stop();
                _taxonomyProfileRefreshTimer?.Dispose();
                _taxonomyProfileRefreshTimer = null;
                _taxonQuickSearchTimer?.Stop();
                _taxonQuickSearchTimer = null;
                components?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

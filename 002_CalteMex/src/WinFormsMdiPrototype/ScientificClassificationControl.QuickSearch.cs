using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The quick-search handlers, the restore after a load, and the joins between the
    /// dropdown/text caches, the certainty boxes and the model.
    /// </summary>
    public partial class ScientificClassificationControl
    {
        /// <summary>
        /// Lower is better and 0 means no match: 1 exact, 2 prefix, 3 prefix of a later word,
        /// 4 anywhere. For example, "tyr" scores 2 against "Tyrannosaurus rex".
        /// </summary>
        private static int ScoreMatch(string searchText, string query)
        {
            string text = searchText?.Trim() ?? string.Empty;
            string value = query?.Trim() ?? string.Empty;
            if (text.Length == 0 || value.Length == 0)
                return 0;

            if (string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
                return 1;
            if (text.StartsWith(value, StringComparison.OrdinalIgnoreCase))
                return 2;
            if (text.Split(new[] { ' ', '(', ')', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(word => word.StartsWith(value, StringComparison.OrdinalIgnoreCase)))
                return 3;
            return text.Contains(value, StringComparison.OrdinalIgnoreCase) ? 4 : 0;
        }

        /// <summary>Trimmed text, or null when blank.</summary>
        private static string NormalizeSourceText(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>The record's taxonomy profile, trimmed, or null when blank.</summary>
        private static string NormalizeTaxonomyProfile(string profile) =>
            string.IsNullOrWhiteSpace(profile) ? null : profile.Trim();

        private static Size GetToolTipSize(string text, int maxWidth)
        {
            // Word-wrapped to the maximum width, plus the border padding the Draw handler leaves.
            Size measured = TextRenderer.MeasureText(
                text ?? string.Empty,
                SystemFonts.StatusFont ?? SystemFonts.DefaultFont,
                new Size(maxWidth, int.MaxValue),
                TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            return new Size(Math.Min(maxWidth, measured.Width) + 8, measured.Height + 8);
        }

        /// <summary>Enables each rank below a selection and shows the not-in-list warnings.</summary>
        private void ApplyRequiredMarkers()
        {
            UpdateChildDropdownState();
            UpdateWarningIndicators();
        }

        private static readonly System.Reflection.FieldInfo OwnEnabledField =
            typeof(Control).GetField("is_enabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Whether a rank's dropdown or certainty box is itself enabled (not locked). Under Mono a
        /// modal dialog disables the other windows, and Enabled then reads false for every control
        /// in them, which .NET does not do; Mono keeps the control's own flag in is_enabled.
        /// </summary>
        private static bool IsOwnEnabled(Control control) =>
            OwnEnabledField?.GetValue(control) is bool own ? own : control.Enabled;

        /// <summary>Copies the dropdown selections into the caches and writes them to the model.</summary>
        private void PopulateCheckBoxesFromCombos()
        {
            if (Model == null)
                return;

            EnsureControlCaches();
            StoreDropdownCacheFromControls();
            SyncModelFromControls();
        }

        /// <summary>Copies the free-text boxes into the text cache and writes them to the model.</summary>
        private void SyncFreeTextFields()
        {
            if (Model == null)
                return;

            EnsureControlCaches();
            StoreTextCacheFromControls();
            SyncModelFromControls();
        }

        /// <summary>Reloads the taxonomy when the record's profile or its file changed.</summary>
        private void RefreshTaxonomyProfileControls()
        {
            RefreshTaxonomyIfChanged(false);
        }

        private void PersistCertaintyValuesToModel()
        {
            if (Model == null)
                return;

            SyncCertaintyProperties(EnsureScientificClassification());
        }

        /// <summary>
        /// A certainty or a rank selection changed: the certainties are written to the model unless
        /// the hierarchy or the UI is being filled by code. The base's input hooks queue the save.
        /// </summary>
        private void ScheduleSaveIfResolved()
        {
            if (_loadingUi || _updatingHierarchy || Model == null)
                return;

            PersistCertaintyValuesToModel();
        }

        /// <summary>
        /// A rank dropdown changed: its free-text box follows the selection, and the hierarchy is
        /// written to the model. Changes made by code are ignored.
        /// </summary>
        private void SyncLegacyRankTextFromCombo(ComboBox combo)
        {
            if (_loadingUi || _updatingHierarchy || _isFreeTextMode)
                return;

            TextBox textBox = GetFreeTextControlForDropdown(combo);
            if (textBox != null)
                textBox.Text = SelectedTaxonNameOrNull(combo) ?? string.Empty;

            RefreshAllCertaintyStates();
            RaiseHierarchyChanged();
        }

        /// <summary>In free-text mode the certainty boxes follow the typed ranks before a capture.</summary>
        private void RefreshCertaintyComboItemsForFreeText()
        {
            if (_isFreeTextMode)
                RefreshAllCertaintyStates();
        }

        /// <summary>Gives every selected rank whose certainty is empty the default certainty.</summary>
        private void EnsureFallbackCertaintyValuesForSelectedTaxa()
        {
            foreach (var (combo, certainty) in new[]
            {
                (val_Kingdom, val_KingdomCertainty), (val_Phylum, val_PhylumCertainty), (val_Class, val_ClassCertainty),
                (val_Order, val_OrderCertainty), (val_Family, val_FamilyCertainty), (val_Genus, val_GenusCertainty),
                (val_Species, val_SpeciesCertainty)
            })
            {
                if (SelectedTaxonOrNull(combo) == null || !certainty.Enabled || certainty.NullableValue.HasValue)
                    continue;

                decimal fallback = Math.Max(certainty.Minimum, Math.Min(certainty.Maximum, _runtimeSettings.DefaultCertaintyValue));
                certainty.NullableValue = fallback;
            }
        }

        /// <summary>Runs the restore that ScheduleUiRestore queued.</summary>
        private void ApplyRestoreStructuredHierarchyUi()
        {
            _restorePending = false;
            if (IsDisposed)
                return;

            RestoreStructuredHierarchyUi();
        }

        /// <summary>Rebuilds both caches from the model and shows them, with the stored certainties.</summary>
        private void RestoreStructuredHierarchyUi()
        {
            if (Model == null)
                return;

            InvalidateControlCaches();
            RefreshUiFromModel();
            RefreshCertaintyControlsFromModel();
        }

        /// <summary>After new taxonomy lists arrive, the cached selections are put back into the dropdowns.</summary>
        private void RestoreRankSelections()
        {
            EnsureControlCaches();
            if (!_isFreeTextMode)
                RefreshDropdownDataFromCaches();
        }

        private void InitializeQuickSearchIfNeeded()
        {
            if (txtTaxonQuickSearch == null || txtTaxonQuickSearch.IsDisposed)
                return;

            // A new record or taxonomy starts the quick search afresh.
            _lastAppliedQuickTaxonKey = null;
            HideSuggestions();
            ApplyAutoCompleteValues();
            UpdateQuickSearchPlaceholder(_queuedSearchSource != null && !IsSearchChoicesCurrentFor(_queuedSearchSource));
        }

        /// <summary>Shows the deepest selected rank in the quick-search box, without applying it again.</summary>
        private void RefreshQuickSearchText()
        {
            TaxonItem deepest = new[] { val_Species, val_Genus, val_Family, val_Order, val_Class, val_Phylum, val_Kingdom }
                .Select(SelectedTaxonOrNull)
                .FirstOrDefault(item => item != null && !IsMissingTaxonSelection(item));
            if (deepest == null)
                return;

            _applyingQuickTaxonSearch = true;
            try
            {
                txtTaxonQuickSearch.Text = deepest.Name ?? string.Empty;
                _lastAppliedQuickTaxonKey = deepest.Key;
            }
            finally
            {
                _applyingQuickTaxonSearch = false;
            }
        }

        private void RefreshTooltipForCombo(ComboBox combo)
        {
            string text = BuildTooltipText(combo.SelectedItem as TaxonItem);
            if (!string.IsNullOrWhiteSpace(text))
                ShowTooltip(combo, text);
        }

        private System.Threading.Tasks.Task QueueSearchChoicesPreparationAsync() => LoadTaxonomyAsync(false);

        private async void OnQuickSearchTextChangedAsync(object sender, EventArgs e)
        {
            if (_applyingQuickTaxonSearch || _loadingUi || _isFreeTextMode)
                return;

            // Typing restarts the delay; the tick tries a direct match once typing pauses.
            _taxonQuickSearchTimer.Stop();
            if (!await LoadTaxonomyAsync(false))
                return;

            RefreshSuggestions();
            _taxonQuickSearchTimer.Start();
        }

        private async void OnTimerTickAsync(object sender, EventArgs e)
        {
            _taxonQuickSearchTimer.Stop();
            if (await LoadTaxonomyAsync(false))
                TryApplyQuickSearchMatch(false);
        }

        private async void OnSearchCommitAsync(object sender, EventArgs e)
        {
            // Entering the box starts loading the choices, so they are ready when typing starts.
            if (await LoadTaxonomyAsync(true) && txtTaxonQuickSearch.Focused)
                RefreshSuggestions();
        }

        private void OnFocusCheckPosted(object sender, EventArgs e)
        {
            // Posted, so a click on the suggestion list has taken the focus before the check.
            if (!IsHandleCreated)
                return;

            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && !txtTaxonQuickSearch.Focused && !_taxonSuggestionList.Focused)
                    HideSuggestions();
            }));
        }

        private void OnSuggestionMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                ApplySelectedSuggestion();
        }

        private async void OnQuickSearchKeyDownAsync(object sender, KeyEventArgs e)
        {
            bool listShown = _taxonSuggestionList.Visible && _taxonSuggestionList.Items.Count > 0;
            switch (e.KeyCode)
            {
                case Keys.Down when listShown:
                    e.SuppressKeyPress = true;
                    _taxonSuggestionList.SelectedIndex = Math.Min(_taxonSuggestionList.Items.Count - 1, _taxonSuggestionList.SelectedIndex + 1);
                    break;
                case Keys.Up when listShown:
                    e.SuppressKeyPress = true;
                    _taxonSuggestionList.SelectedIndex = Math.Max(0, _taxonSuggestionList.SelectedIndex - 1);
                    break;
                case Keys.Escape:
                    e.SuppressKeyPress = true;
                    HideSuggestions();
                    break;
                case Keys.Enter:
                    e.SuppressKeyPress = true;
                    if (listShown && _taxonSuggestionList.SelectedItem != null)
                    {
                        ApplySelectedSuggestion();
                        break;
                    }

                    // Same as the search button: a unique match applies, else the search dialog opens.
                    if (await LoadTaxonomyAsync(true) && !TryApplyQuickSearchMatch(true))
                        ShowSearchDialog(txtTaxonQuickSearch.Text);
                    break;
            }
        }
    }
}

/*
 * Holds the event logic of the taxon search dialog, a certainty box that can be left empty, the
 * layout and text settings of the section editor with their repair rules, and the handler for
 * hierarchy changes. In the dialog, kingdom buttons and typed text both feed RunSearch. RunSearch
 * fills the results control and, through ShowChoiceDetails, sets the OK and web-search buttons,
 * the description and the references. _kingdomFilterKey and _selectedChoice are the state these
 * handlers share, and each handler sets them before it searches or refreshes the details. The
 * web-search menu is rebuilt from freshly loaded settings each time it opens.
 */
#nullable enable

using System.ComponentModel;
using System.Text.Json;
using CalteMex;
using CalteMex.Entities;
using CalteMex.Option;
using CalteMex.Taxonomy.Descriptions;
using CalteMex.UI;
using FreePreview;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private sealed partial class ChoiceSearchDialog : Form
        {
            /// <summary>
            /// Builds one kingdom filter button; a null kingdom gives the button that removes the
            /// filter. The kingdom is kept in Tag so UpdateKingdomButtonFonts can later tell which
            /// button matches the current filter key.
            /// </summary>
            private Button CreateKingdomButton(string text, TaxonItem? kingdom)
            {
                var button = new Button
                {
                    Text = text,
                    AutoSize = true,
                    Height = 26,
                    Margin = new Padding(3, 2, 2, 2),
                    Tag = kingdom,
                    FlatStyle = FlatStyle.Standard,
                    UseVisualStyleBackColor = true
                };

                // The filter key and choice are set before the fonts are updated and the search
                // runs, because both steps read _kingdomFilterKey. RunSearch runs last and assigns
                // _selectedChoice again from the results, so the choice set here is shown until
                // the search replaces it.
                button.Click += (_, _) =>
                {
                    // Null kingdom: the filter is cleared along with the selection and the details
                    // pane.
                    if (kingdom == null)
                    {
                        _kingdomFilterKey = null;
                        _selectedChoice = null;
                        ShowChoiceDetails(null);
                    }
                    else
                    {
                        _kingdomFilterKey = kingdom.Key;
                        _selectedChoice = new TaxonChoice(kingdom, TaxonRank.Kingdom);
                        ShowChoiceDetails(_selectedChoice);
                    }

                    UpdateKingdomButtonFonts();
                    RunSearch();
                };

                return button;
            }

            /// <summary>
            /// Marks the active filter button in bold and every other kingdom button in regular
            /// style.
            /// </summary>
            private void UpdateKingdomButtonFonts()
            {
                foreach (var button in _kingdomButtons)
                {
                    var kingdom = button.Tag as TaxonItem;

                    // The null-tag button is active when the filter key is null, empty or
                    // whitespace; any other button is active when its key matches the filter
                    // ignoring case, so key "animalia" matches filter "Animalia".
                    bool active = kingdom == null
                        ? string.IsNullOrWhiteSpace(_kingdomFilterKey)
                        : string.Equals(
                            kingdom.Key,
                            _kingdomFilterKey,
                            StringComparison.OrdinalIgnoreCase);

                    // Builds a new Font from the button's current font with only the style
                    // changed.
                    button.Font = new Font(
                        button.Font,
                        active ? FontStyle.Bold : FontStyle.Regular);
                }
            }

            private void RunSearch()
            {
                // A null Text is treated as empty, and surrounding spaces are trimmed before the
                // length test.
                string term = (_searchBox.Text ?? string.Empty).Trim();

                bool hasKingdom = !string.IsNullOrWhiteSpace(_kingdomFilterKey);
                // A term needs at least two characters after trimming: "ab" qualifies, while " a "
                // trims to "a" and does not.
                bool hasText = term.Length >= 2;

                // With no kingdom filter and too short a term, no search runs: rows, selection, OK
                // button and references are cleared and the hint text is shown.
                if (!hasKingdom && !hasText)
                {
                    _selectedChoice = null;

                    _resultsControl.SetRows(Enumerable.Empty<TaxonRow2>());
                    _okButton.Enabled = false;
                    _descriptionBox.Text = "Select a kingdom or type at least 2 characters to start the search.";

                    LoadReferences(null);
                    return;
                }

                // With a kingdom filter the term may be shorter than two characters, including
                // empty, so SearchTaxa receives it as it is together with the filter key.
                List<TaxonRow2> candidates = SearchTaxa(term, _kingdomFilterKey);

                _resultsControl.SetRows(candidates);

                // If the results control has a selected row after SetRows, that row becomes the
                // dialog's choice, and ShowChoiceDetails enables OK and web search for it.
                if (_resultsControl.SelectedChoice != null)
                {
                    _selectedChoice = _resultsControl.SelectedChoice;
                    ShowChoiceDetails(_selectedChoice);
                    return;
                }

                // No selected row: the choice is cleared, OK is disabled and the no-match message
                // replaces the description.
                _selectedChoice = null;
                _okButton.Enabled = false;
                _descriptionBox.Text = "No matching taxon found.";

                LoadReferences(null);
            }

            /// <summary>
            /// Enables OK and web search only when a choice exists. A null choice empties the
            /// description and references; otherwise the choice's description text and references
            /// are shown.
            /// </summary>
            private void ShowChoiceDetails(TaxonChoice? choice)
            {
                _okButton.Enabled = choice != null;
                _webSearchButton.Enabled = choice != null;

                if (choice == null)
                {
                    _descriptionBox.Text = "";
                    LoadReferences(null);
                    return;
                }

                _descriptionBox.Text = choice.DescriptionText;
                LoadReferences(choice);
            }

            private void ShowWebSearchMenu()
            {
                // Nothing is built when there is no choice or its item name is blank.
                TaxonChoice? choice = SelectedChoice;

                if (choice == null ||
                    string.IsNullOrWhiteSpace(choice.Item.Name))
                {
                    return;
                }

                // The trimmed name is computed once and captured by every menu item's click
                // handler.
                string taxonName = choice.Item.Name.Trim();

                // Items are cleared first so entries from an earlier opening do not pile up.
                _webSearchMenu.Items.Clear();

                // Settings are loaded on every call, so searches changed in the options dialog
                // appear the next time the menu opens.
                AppSettings settings = AppSettingsStore.Load();
                IReadOnlyList<ExternalTaxonSearchDefinition> enabledSearches =
                    TaxonSearchUtilities.GetExternalSearches(settings);

                // An empty list yields one disabled placeholder entry instead of search items.
                if (enabledSearches.Count == 0)
                {
                    _webSearchMenu.Items.Add(new ToolStripMenuItem("(No enabled web searches)")
                    {
                        Enabled = false
                    });
                }
                else
                {
                    foreach (ExternalTaxonSearchDefinition search in enabledSearches)
                    {
                        // Each pass declares its own variable, so each item's handler holds its
                        // own copy of its search definition.
                        ExternalTaxonSearchDefinition capturedSearch = search.Clone();

                        // The item shows the search's Name, with its SearchString as the tooltip.
                        var item = new ToolStripMenuItem(search.Name)
                        {
                            ToolTipText = search.SearchString
                        };

                        item.Click += (_, _) =>
                        {
                            OpenWebSearch(capturedSearch, taxonName);
                        };

                        _webSearchMenu.Items.Add(item);
                    }
                }

                // The separator and the options entry are added whether or not any search is
                // enabled.
                _webSearchMenu.Items.Add(new ToolStripSeparator());

                ToolStripMenuItem configureItem =
                    new ToolStripMenuItem("Configure Searches in Options...");

                configureItem.Click += (_, _) => OpenSearchOptions();

                _webSearchMenu.Items.Add(configureItem);

                // The point (0, button height) is relative to the button, so the menu opens just
                // below its left edge.
                _webSearchMenu.Show(_webSearchButton, new Point(0, _webSearchButton.Height));
            }

            /// <summary>
            /// Any exception from opening the search is turned into a warning box owned by this
            /// dialog, so it does not escape the menu click handler.
            /// </summary>
            private void OpenWebSearch(
                ExternalTaxonSearchDefinition search,
                string taxonName)
            {
                try
                {
                    TaxonSearchUtilities.OpenSearch(search, taxonName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        $"Unable to open '{search.Name}'.\r\n\r\n{ex.Message}",
                        "Web Search",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            /// <summary>
            /// Opens the options dialog with the loaded settings, passing "External Taxon Searches"
            /// as its last argument; the menu reloads settings itself the next time it opens.
            /// </summary>
            private void OpenSearchOptions()
            {
                AppSettings settings = AppSettingsStore.Load();

                using var dialog = new OptionsDialogVsStyle(settings, null, null, null, "External Taxon Searches");
                dialog.ShowDialog(this);
            }

            /// <summary>
            /// Each text change runs the search at once; this handler adds no delay.
            /// </summary>
            private void OnSearchTextChanged(object? sender, EventArgs e)
            {
                RunSearch();
            }

            /// <summary>
            /// Follows the results control's selection; a null choice disables OK and web search
            /// through ShowChoiceDetails.
            /// </summary>
            private void OnChoiceChanged(object? sender, TaxonEventArgs e)
            {
                _selectedChoice = e.Choice;
                ShowChoiceDetails(e.Choice);
            }

            /// <summary>
            /// A confirmed choice closes the dialog with OK and is kept in _selectedChoice for the
            /// caller; a confirmation without a choice leaves the dialog open.
            /// </summary>
            private void OnChoiceConfirmed(object? sender, TaxonEventArgs e)
            {
                if (e.Choice == null)
                {
                    return;
                }

                _selectedChoice = e.Choice;
                DialogResult = DialogResult.OK;
                Close();
            }

            private void OnWebSearchMenuOpening(object? sender, EventArgs e)
            {
                // ShowWebSearchMenu fills the menu and also shows it at the button itself.
                ShowWebSearchMenu();
            }

            private void OnFormClosed(object? sender, FormClosedEventArgs e)
            {
                // The web-search menu is disposed when the form closes.
                _webSearchMenu.Dispose();
            }

            /// <summary>
            /// Blanks the details pane, disables OK and web search, and restores the hint text. The
            /// search text is then selected so typing replaces it; the kingdom filter, rows and
            /// _selectedChoice are left as they are.
            /// </summary>
            private void OnClearClicked(object? sender, EventArgs e)
            {
                ShowChoiceDetails(null);
                _descriptionBox.Text = "Select a kingdom or type at least 2 characters to start the search.";
                _searchBox.Focus();
                _searchBox.SelectAll();
            }

            /// <summary>
            /// Display form of one taxon reference; the text fields never hold null.
            /// </summary>
            private sealed class ReferenceRow
            {
                public string Type { get; set; } = "";
                public string Title { get; set; } = "";
                public string Url { get; set; } = "";
                public string Use { get; set; } = "";

                public ReferenceRow() { }

                /// <summary>
                /// Each field is trimmed, and a null source field becomes an empty string.
                /// </summary>
                public ReferenceRow(TaxonReference reference)
                {
                    Type = reference.Type?.Trim() ?? "";
                    Title = reference.Title?.Trim() ?? "";
                    Url = reference.Url?.Trim() ?? "";
                    Use = reference.Use?.Trim() ?? "";
                }


                /// <summary>
                /// Joins the non-blank Type, Title and Use with an em dash, leaving Url out: Type
                /// "Book", blank Title and Use "ID" give "Book — ID"; all blank gives "".
                /// </summary>
                public string Display
                {
                    get
                    {
                        var parts = new List<string>();

                        if (!string.IsNullOrWhiteSpace(Type))
                        {
                            parts.Add(Type);
                        }

                        if (!string.IsNullOrWhiteSpace(Title))
                        {
                            parts.Add(Title);
                        }

                        if (!string.IsNullOrWhiteSpace(Use))
                        {
                            parts.Add(Use);
                        }

                        return string.Join(" — ", parts);
                    }
                }

                /// <summary>
                /// Gives "Open URL" only when Url is not blank, the same test as HasUrl, and ""
                /// otherwise.
                /// </summary>
                public string LinkText
                {
                    get
                    {
                        if (!string.IsNullOrWhiteSpace(Url))
                        {
                            return "Open URL";
                        }

                        return "";
                    }
                }

                public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

                public static int rowlimite = 4000;
            }
        }


        /// <summary>
        /// NumericUpDown that can show an empty box meaning no value. Value is a plain decimal, so
        /// _isNull records the empty state and UpdateEditText blanks the text while it holds.
        /// </summary>
        private sealed class CertaintyBox : NumericUpDown
        {
            private bool _isNull = true;
            /// <summary>
            /// Set only while the NullableValue setter writes Value, so OnValueChanged can tell
            /// those writes from user edits.
            /// </summary>
            private bool _settingNullableValue; 
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public decimal? NullableValue
            {
                // Reads null while the box is empty, otherwise the current Value.
                get => _isNull ? null : Value;

                set
                {
                    
                    _settingNullableValue = true;

                    try
                    {
                        // Null keeps Value parked at Minimum, with the text shown as blank.
                        if (value == null)
                        {
                            _isNull = true;

                            decimal internalStart = Minimum;

                            if (Value != internalStart)
                            {
                                Value = internalStart;
                            }
                        }
                        else
                        {
                            // The new value is clamped to the range: with 0 to 100, 150 becomes
                            // 100 and -5 becomes 0.
                            decimal newValue = value.Value;

                            if (newValue < Minimum)
                            {
                                newValue = Minimum;
                            }

                            if (newValue > Maximum)
                            {
                                newValue = Maximum;
                            }

                            _isNull = false;

                            // Value is assigned only when it differs, so the same number does not
                            // raise ValueChanged again.
                            if (Value != newValue)
                            {
                                Value = newValue;
                            }
                        }

                        // Called directly because no ValueChanged is raised when Value stays the
                        // same, yet the text may still need to switch between blank and a number.
                        UpdateEditText();
                    }
                    finally
                    {
                        // The flag is reset in finally, so a throwing assignment cannot leave
                        // later user edits ignored.
                        _settingNullableValue = false;
                    }
                }
            }

            /// <summary>
            /// A change not made by the NullableValue setter, such as spinning or typing, turns an
            /// empty box into a real value.
            /// </summary>
            protected override void OnValueChanged(EventArgs e)
            {
                if (!_settingNullableValue)
                {
                    _isNull = false;
                }

                base.OnValueChanged(e);
                UpdateEditText();
            }


            /// <summary>
            /// While empty, the text is cleared instead of letting the base class format Value.
            /// </summary>
            protected override void UpdateEditText()
            {
                if (_isNull)
                {
                    Text = string.Empty;
                    return;
                }

                base.UpdateEditText();
            }

            /// <summary>
            /// Text formatting is applied again after the enabled state changes, so an empty box
            /// stays blank.
            /// </summary>
            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                UpdateEditText();
            }

            /// <summary>
            /// Text formatting is applied again when focus leaves, so an empty box stays blank.
            /// </summary>
            protected override void OnLostFocus(EventArgs e)
            {
                base.OnLostFocus(e);
                UpdateEditText();
            }

            /// <summary>
            /// Delete empties the box. The key is marked handled and its key press suppressed, so
            /// the base control does not edit the text as well.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete)
                {
                    NullableValue = null;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }

                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Layout, text and limit values for the section editor. Property initializers give the
        /// defaults, and ApplyDefaults repairs null strings and out-of-range numbers in values set
        /// from outside.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public string ControlName { get; set; } = "ScientificClassificationControl";
            public string SectionName { get; set; } = "ScientificClassification";
            public string SectionTitleText { get; set; } = "Taxonomy";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;

            public int SectionTitleY { get; set; }

            public int SectionTitleOffsetX { get; set; } = -10;
            public int LabelOffsetX { get; set; }
            public int ValueOffsetX { get; set; } = 110;

            public int StartY { get; set; } = 46;
            public int RowHeight { get; set; } = 29;

            public int ControlHeight { get; set; } = 27;
            public int LabelTopAdjust { get; set; } = 5;

            // Taxon dropdown sizes
            public int ComboWidth { get; set; } = 280;
            public int TextBoxWidth { get; set; } = 360;

            // Certainty numeric control sizes
            public int PercentSpacingX { get; set; } = 10;
            public int PercentWidth { get; set; } = 62;
            public int PercentLabelSpacingX { get; set; } = 4;
            public int PercentLabelTopAdjust { get; set; } = 6;

            public string PercentLabelText { get; set; } = "";

            public decimal PercentMinimum { get; set; } = 0;
            public int PercentDecimalPlaces { get; set; }
            public decimal PercentMaximum { get; set; } = 100;
            public decimal PercentIncrement { get; set; } = 1;
            public decimal DefaultCertaintyValue { get; set; } = 100;

            // Buffers / width
            public int ControlRightPadding { get; set; } = 40;
            public int ControlBottomPadding { get; set; } = 6;

            // Rank labels
            public string KingdomLabel { get; set; } = "Kingdom";
            public string PhylumLabel { get; set; } = "Phylum";
            public string ClassLabel { get; set; } = "Class";
            public string OrderLabel { get; set; } = "Order";
            public string FamilyLabel { get; set; } = "Family";
            public string GenusLabel { get; set; } = "Genus";
            public string SpeciesLabel { get; set; } = "Species";
            public string CommonNameLabel { get; set; } = "Common name";
            public string IdentifiedByLabel { get; set; } = "Identified by";
            public string CertaintyLevelLabel { get; set; } = "Certainty level";

            // Text mode checkbox
            public string FreeTextCheckboxName { get; set; } = "chk_FreeTextMode";
            public string FreeTextCheckboxText { get; set; } = "Text mode";
            public int FreeTextCheckboxX { get; set; } = 400;
            public int FreeTextCheckboxY { get; set; } = 16;

            public string FreeTextCheckboxToolTip { get; set; } =
                "Switch between dropdown mode and free text mode.";

            public int FreeTextCheckboxSpacing { get; set; } = 16;

            // Quick taxon search progressive search box
            public int QuickSearchWidth { get; set; } = 220;
            public int QuickSearchSpacingAfterTitle { get; set; } = 16;
            public int QuickSearchButtonSpacing { get; set; } = 8;

            public int QuickSearchDelayMilliseconds { get; set; } = 300;
            public int QuickSearchMinimumCharacters { get; set; } = 2;

            public string QuickSearchPlaceholderText { get; set; } = "Type a taxon...";

            // Missing-value warning icon
            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;

            public string MissingDropdownItemDescription { get; set; } =
                "Value entered in Text mode; not found in dropdown list.";

            public string MissingValueTooltipFormat { get; set; } =
                "The saved value '{0}' is not present in the dropdown list.";

            /// <summary>
            /// Returns a new instance that has already passed through ApplyDefaults.
            /// </summary>
            public static RuntimeSettings Create()
            {
                var settings = new RuntimeSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Null strings get their default text. Sizes must be positive, while spacings only
            /// need to be non-negative, so 0 is kept for a spacing but replaced for a width.
            /// </summary>
            public void ApplyDefaults()
            {
                ControlName ??= "ScientificClassificationControl";
                SectionName ??= "ScientificClassification";
                SectionTitleText ??= "Taxonomy";

                SectionTitleFontFamily ??= "Segoe UI";

                if (SectionTitleFontSize <= 0)
                {
                    SectionTitleFontSize = 20f;
                }

                if (ValueOffsetX <= 0)
                {
                    ValueOffsetX = 110;
                }

                // Besides non-positive values, exactly 50 is replaced by 46; RowHeight 32 and
                // ControlBottomPadding 10 are treated the same way below.
                if (StartY <= 0 || StartY == 50)
                {
                    StartY = 46;
                }

                if (RowHeight <= 0 || RowHeight == 32)
                {
                    RowHeight = 29;
                }

                if (ControlHeight <= 0)
                {
                    ControlHeight = 27;
                }

                if (ComboWidth <= 0)
                {
                    ComboWidth = 280;
                }

                if (TextBoxWidth <= 0)
                {
                    TextBoxWidth = 360;
                }



                if (PercentSpacingX < 0)
                {
                    PercentSpacingX = 10;
                }

                if (PercentWidth <= 0)
                {
                    PercentWidth = 62;
                }

                if (PercentLabelSpacingX < 0)
                {
                    PercentLabelSpacingX = 4;
                }

                // Only PercentMaximum, PercentIncrement and DefaultCertaintyValue are checked
                // here; PercentMinimum and PercentDecimalPlaces are not adjusted.
                if (PercentMaximum <= 0)
                {
                    PercentMaximum = 100;
                }

                if (PercentIncrement <= 0)
                {
                    PercentIncrement = 1;
                }

                if (DefaultCertaintyValue <= 0)
                {
                    DefaultCertaintyValue = 100;
                }

                if (ControlRightPadding <= 0)
                {
                    ControlRightPadding = 40;
                }

                if (ControlBottomPadding <= 0 || ControlBottomPadding == 10)
                {
                    ControlBottomPadding = 6;
                }

                KingdomLabel ??= "Kingdom";
                PhylumLabel ??= "Phylum";
                ClassLabel ??= "Class";
                OrderLabel ??= "Order";
                FamilyLabel ??= "Family";
                GenusLabel ??= "Genus";
                SpeciesLabel ??= "Species";
                CommonNameLabel ??= "Common name";
                IdentifiedByLabel ??= "Identified by";
                CertaintyLevelLabel ??= "Certainty level";

                FreeTextCheckboxName ??= "chk_FreeTextMode";
                FreeTextCheckboxText ??= "Text mode";
                FreeTextCheckboxToolTip ??=
                    "Switch between dropdown mode and text mode.";

                if (FreeTextCheckboxSpacing < 0)
                {
                    FreeTextCheckboxSpacing = 16;
                }

                if (QuickSearchWidth <= 0)
                {
                    QuickSearchWidth = 220;
                }

                if (QuickSearchSpacingAfterTitle < 0)
                {
                    QuickSearchSpacingAfterTitle = 16;
                }

                if (QuickSearchButtonSpacing < 0)
                {
                    QuickSearchButtonSpacing = 8;
                }

                // Delays under 100 ms revert to 300: 50 becomes 300, while 100 is kept.
                if (QuickSearchDelayMilliseconds < 100)
                {
                    QuickSearchDelayMilliseconds = 300;
                }

                // A minimum below one character reverts to 2, so 0 becomes 2 and 1 is kept.
                if (QuickSearchMinimumCharacters < 1)
                {
                    QuickSearchMinimumCharacters = 2;
                }

                QuickSearchPlaceholderText ??= "Type a taxon...";

                if (WarningIconWidth <= 0)
                {
                    WarningIconWidth = 18;
                }

                if (WarningIconHeight <= 0)
                {
                    WarningIconHeight = 18;
                }

                if (WarningIconSpacing < 0)
                {
                    WarningIconSpacing = 6;
                }

                MissingDropdownItemDescription ??=
                    "Value entered in Text mode; not found in dropdown list.";

                MissingValueTooltipFormat ??=
                    "The saved value '{0}' is not present in the dropdown list.";
            }
        }

        /// <summary>
        /// Async void event handler. It reloads the taxonomy and stops if that load returns false,
        /// then tries to apply a quick-search match. Only when none was applied does it open the
        /// search dialog, seeded with the quick-search text.
        /// </summary>
        private async void OnHierarchyChangedAsync(object? sender, EventArgs e)
        {
            bool canSave = await LoadTaxonomyAsync(true);

            if (!canSave)
            {
                return;
            }

            if (TryApplyQuickSearchMatch(true))
            {
                return;
            }

            ShowSearchDialog(txtTaxonQuickSearch.Text);
        }
    }
}

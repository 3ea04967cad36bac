/*
 * Holds two nested pieces of the scientific classification editor: the taxon results grid's click,
 * double-click and tooltip handling, and a modal taxon search dialog built around that grid. A
 * cell click maps the column to a taxonomic rank, stores the matching choice and raises
 * TaxonSelected, and a double-click raises TaxonActivated with the stored choice. The dialog takes
 * the candidate choices and two lookups in its constructor: the ancestry builder and the
 * key-to-rank map. It turns each search into TaxonRow2 rows, one per matching choice, filled with
 * that choice's ancestors at each rank. It also shows the selected taxon's references and opens
 * their URLs in the default browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl :
        SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private sealed partial class TaxonGridControl : UserControl
        {
            /// <summary>
            /// Maps the clicked cell to a choice. A rank column selects that rank's choice on the
            /// row and falls back to the row's MatchedChoice when the row has none there. Any other
            /// column selects MatchedChoice directly. Header cells (index -1) and rows not bound to
            /// a TaxonRow2 are ignored.
            /// </summary>
            private void OnCellClick(object? sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                TaxonRow2? row = _grid.Rows[e.RowIndex].DataBoundItem as TaxonRow2;
                if (row == null)
                {
                    return;
                }

                TaxonRank? rank = ColumnToRank(e.ColumnIndex);
                TaxonChoice? choice;
                if (!rank.HasValue)
                {
                    choice = row.MatchedChoice;
                }
                else
                {
                    // For example, a click on column 4 (Genus) of a row with no genus choice
                    // selects the row's MatchedChoice instead.
                    choice = row.GetChoice(rank.Value) ?? row.MatchedChoice;
                }

                // The event is raised even when both lookups gave null, so TaxonSelected listeners
                // must handle a null choice.
                SelectChoice(choice, true);
            }

            /// <summary>
            /// Acts on whatever SelectedChoice holds at that moment, normally what the single click
            /// on the same cell just stored. With nothing selected, no activation event is raised.
            /// </summary>
            private void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
            {
                if (SelectedChoice == null)
                {
                    return;
                }

                TaxonActivated?.Invoke(this, new TaxonEventArgs(SelectedChoice));
            }

            /// <summary>
            /// Supplies tooltips only for rank columns whose rank has a choice on that row. Any
            /// other cell gets no tooltip because ToolTipText is left unchanged.
            /// </summary>
            private void OnCellToolTipNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                TaxonRow2? row = _grid.Rows[e.RowIndex].DataBoundItem as TaxonRow2;
                if (row == null)
                {
                    return;
                }

                TaxonRank? rank = ColumnToRank(e.ColumnIndex);
                if (!rank.HasValue)
                {
                    return;
                }

                TaxonChoice? choice = row.GetChoice(rank.Value);
                if (choice == null)
                {
                    return;
                }

                // The same width, 72, is used for the reference tooltips in the search dialog.
                e.ToolTipText = ToolTipTextFormatter.Wrap(BuildDetailText(choice), 72);
            }

            /// <summary>
            /// Builds the title line, then a blank line and the trimmed description when the
            /// description is not blank. A choice with only whitespace as its description yields
            /// just the title.
            /// </summary>
            private static string BuildDetailText(TaxonChoice choice)
            {
                List<string> lines = new List<string> { choice.DetailTitle };
                if (!string.IsNullOrWhiteSpace(choice.Item.Description))
                {
                    lines.Add(string.Empty);
                    lines.Add(choice.Item.Description.Trim());
                }

                return string.Join(Environment.NewLine, lines);
            }

            /// <summary>
            /// Always stores the choice, null included. The raiseEvent flag only controls whether
            /// TaxonSelected listeners hear about it.
            /// </summary>
            private void SelectChoice(TaxonChoice? choice, bool raiseEvent)
            {
                SelectedChoice = choice;
                if (raiseEvent)
                {
                    TaxonSelected?.Invoke(this, new TaxonEventArgs(choice));
                }
            }

            /// <summary>
            /// The grid's first six columns are expected in rank order, Phylum through Species.
            /// Kingdom has no column here, so any column from index 6 on returns null and callers
            /// treat it as "use the row's matched choice".
            /// </summary>
            private static TaxonRank? ColumnToRank(int columnIndex)
            {
                switch (columnIndex)
                {
                    case 0:
                        return TaxonRank.Phylum;
                    case 1:
                        return TaxonRank.Class;
                    case 2:
                        return TaxonRank.Order;
                    case 3:
                        return TaxonRank.Family;
                    case 4:
                        return TaxonRank.Genus;
                    case 5:
                        return TaxonRank.Species;
                    default:
                        return null;
                }
            }
        }

        private sealed partial class ChoiceSearchDialog : Form
        {
            private readonly TextBox _searchBox = new TextBox();
            private readonly FlowLayoutPanel _kingdomPanel = new FlowLayoutPanel();
            private readonly TaxonGridControl _resultsControl = new TaxonGridControl();
            private readonly TextBox _descriptionBox = new TextBox();
            private readonly DataGridView _referencesGrid = new DataGridView();
            private readonly Button _okButton = new Button();
            private readonly Button _cancelButton = new Button();
            private readonly Button _webSearchButton = new Button();
            private readonly ContextMenuStrip _webSearchMenu = new ContextMenuStrip();

            /// <summary>
            /// All non-null choices passed in, in their original order. That order decides which
            /// rows survive the row cap in SearchTaxa.
            /// </summary>
            private readonly List<TaxonChoice> _allChoices;
            /// <summary>
            /// Case-insensitive lookup from item key to choice, used by CreateRow to resolve
            /// ancestors. Choices with blank keys are left out, and for duplicate keys the first
            /// choice wins.
            /// </summary>
            private readonly Dictionary<string, TaxonChoice> _choiceByKey;
            /// <summary>
            /// Kingdoms sorted by display text, in the order their filter buttons appear after the
            /// "All kingdoms" button.
            /// </summary>
            private readonly List<TaxonItem> _kingdoms;
            private readonly Func<TaxonItem, List<TaxonItem>> _buildAncestry;
            private readonly IReadOnlyDictionary<string, TaxonRank> _rankByKey;
            private readonly List<Button> _kingdomButtons = new List<Button>();
            /// <summary>
            /// Key of the kingdom the results are filtered to. It is passed to SearchTaxa as
            /// kingdomKey, where a null or blank value means no kingdom filter.
            /// </summary>
            private string? _kingdomFilterKey;
            private TaxonChoice? _selectedChoice;

            /// <summary>
            /// Maximum number of rows SearchTaxa returns for one search.
            /// </summary>
            private int rowlimite = 4000;

            /// <summary>
            /// Prefers the choice stored in the dialog itself and falls back to the one currently
            /// selected in the results grid.
            /// </summary>
            public TaxonChoice? SelectedChoice
            {
                get { return _selectedChoice ?? _resultsControl.SelectedChoice; }
            }

            /// <summary>
            /// Null choice or kingdom sequences become empty lists, and null entries in them are
            /// dropped. The ancestry builder and rank map are required and throw
            /// ArgumentNullException when missing.
            /// </summary>
            public ChoiceSearchDialog(
                IEnumerable<TaxonChoice> choices,
                IEnumerable<TaxonItem> kingdoms,
                Func<TaxonItem, List<TaxonItem>> buildAncestry,
                IReadOnlyDictionary<string, TaxonRank> rankByKey,
                string? initialSearchText = null)
            {
                _allChoices = (choices ?? Enumerable.Empty<TaxonChoice>())
                    .Where(x => x != null)
                    .ToList();
                _choiceByKey = _allChoices
                    .Where(x => !string.IsNullOrWhiteSpace(x.Item.Key))
                    .GroupBy(x => x.Item.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                _kingdoms = (kingdoms ?? Enumerable.Empty<TaxonItem>())
                    .Where(x => x != null)
                    .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _buildAncestry = buildAncestry ?? throw new ArgumentNullException(nameof(buildAncestry));
                _rankByKey = rankByKey ?? throw new ArgumentNullException(nameof(rankByKey));

                Text = "Taxon search";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.Sizable;
                MinimizeBox = false;
                MaximizeBox = true;
                // The layout below uses fixed pixel positions sized for this client size, with
                // anchors so that the search box, kingdom strip and grid stretch when the form is
                // resized.
                MinimumSize = new Size(950, 620);
                ClientSize = new Size(1050, 700);

                Label searchLabel = new Label();
                searchLabel.AutoSize = true;
                searchLabel.Location = new Point(12, 12);
                searchLabel.Text = "Select a kingdom or type at least 2 characters to search for a taxon.";
                _searchBox.Location = new Point(12, 38);
                _searchBox.Size = new Size(1018, 27);
                _searchBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                _kingdomPanel.Location = new Point(12, 72);
                _kingdomPanel.Size = new Size(1018, 60);
                _kingdomPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _kingdomPanel.AutoScroll = true;
                _kingdomPanel.WrapContents = false;
                _kingdomPanel.FlowDirection = FlowDirection.LeftToRight;
                _kingdomPanel.BorderStyle = BorderStyle.FixedSingle;
                _kingdomPanel.Padding = new Padding(2);

                _resultsControl.Location = new Point(12, 140);
                _resultsControl.Size = new Size(1018, 338);
                _resultsControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

                TableLayoutPanel detailLayout = new TableLayoutPanel();
                detailLayout.Location = new Point(12, 486);
                detailLayout.Size = new Size(1018, 160);
                detailLayout.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                detailLayout.ColumnCount = 2;
                detailLayout.RowCount = 1;
                detailLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
                detailLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
                detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                GroupBox descriptionGroup = new GroupBox();
                descriptionGroup.Text = "Description";
                descriptionGroup.Dock = DockStyle.Fill;
                _descriptionBox.Dock = DockStyle.Fill;
                _descriptionBox.Multiline = true;
                _descriptionBox.ReadOnly = true;
                _descriptionBox.ScrollBars = ScrollBars.Vertical;
                _descriptionBox.BorderStyle = BorderStyle.None;
                _descriptionBox.BackColor = SystemColors.Window;
                descriptionGroup.Controls.Add(_descriptionBox);

                GroupBox referencesGroup = new GroupBox();
                referencesGroup.Text = "References";
                referencesGroup.Dock = DockStyle.Fill;
                _referencesGrid.Dock = DockStyle.Fill;
                _referencesGrid.AllowUserToAddRows = false;
                _referencesGrid.AllowUserToDeleteRows = false;
                _referencesGrid.AllowUserToResizeRows = false;
                _referencesGrid.AutoGenerateColumns = false;
                _referencesGrid.BackgroundColor = SystemColors.Window;
                _referencesGrid.BorderStyle = BorderStyle.None;
                _referencesGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                _referencesGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                _referencesGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
                _referencesGrid.MultiSelect = false;
                _referencesGrid.ReadOnly = true;
                _referencesGrid.RowHeadersVisible = false;
                _referencesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                _referencesGrid.ShowCellToolTips = true;
                _referencesGrid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = "Reference",
                    DataPropertyName = "Display",
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    FillWeight = 75F
                });
                _referencesGrid.Columns.Add(new DataGridViewLinkColumn
                {
                    HeaderText = "URL",
                    DataPropertyName = "LinkText",
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    FillWeight = 15F,
                    TrackVisitedState = true,
                    LinkBehavior = LinkBehavior.HoverUnderline
                });
                _referencesGrid.CellClick += OnReferenceCellClick;
                _referencesGrid.CellToolTipTextNeeded += OnReferenceToolTipNeeded;
                referencesGroup.Controls.Add(_referencesGrid);

                detailLayout.Controls.Add(descriptionGroup, 0, 0);
                detailLayout.Controls.Add(referencesGroup, 1, 0);

                _webSearchButton.Text = "Web Search ▼";
                _webSearchButton.Location = new Point(12, 660);
                _webSearchButton.Size = new Size(140, 28);
                _webSearchButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                // Starts disabled, as does OK below, so a bare Enter or click does nothing before
                // a taxon is chosen.
                _webSearchButton.Enabled = false;
                HtmlHelpService.SetContext(_webSearchButton, HelpContextIds.FilteringAndSearchingTaxa);

                _okButton.Text = "OK";
                // Because these buttons carry a DialogResult, clicking either one closes the modal
                // dialog with that result. AcceptButton and CancelButton also tie Enter and Esc to
                // them.
                _okButton.DialogResult = DialogResult.OK;
                _okButton.Location = new Point(874, 660);
                _okButton.Size = new Size(75, 28);
                _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                _okButton.Enabled = false;

                _cancelButton.Text = "Cancel";
                _cancelButton.DialogResult = DialogResult.Cancel;
                _cancelButton.Location = new Point(955, 660);
                _cancelButton.Size = new Size(75, 28);
                _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                Controls.Add(searchLabel);
                Controls.Add(_searchBox);
                Controls.Add(_kingdomPanel);
                Controls.Add(_resultsControl);
                Controls.Add(detailLayout);
                Controls.Add(_webSearchButton);
                Controls.Add(_okButton);
                Controls.Add(_cancelButton);
                HtmlHelpService.SetContext(this, HelpContextIds.FilteringAndSearchingTaxa);
                AcceptButton = _okButton;
                CancelButton = _cancelButton;

                PopulateKingdomButtons();
                // The grid starts empty. Rows only appear once a search or kingdom filter runs.
                _resultsControl.SetRows(Enumerable.Empty<TaxonRow2>());

                // The handler is attached before the initial text is assigned, so a supplied
                // initial search runs through the same text-changed path as typing.
                _searchBox.TextChanged += OnSearchTextChanged;
                if (!string.IsNullOrWhiteSpace(initialSearchText))
                {
                    _searchBox.Text = initialSearchText.Trim();
                }
                _resultsControl.TaxonSelected += OnChoiceChanged;
                _resultsControl.TaxonActivated += OnChoiceConfirmed;
                _webSearchButton.Click += OnWebSearchMenuOpening;
                FormClosed += OnFormClosed;
                // Shown is wired to the clear handler, so it runs when the dialog first appears,
                // after any initial search text has been set.
                Shown += OnClearClicked;
            }

            /// <summary>
            /// Fills the references grid from the choice's reference entries, keeping only non-null
            /// ones with a non-blank Display. When nothing is left, including for a null choice, a
            /// single placeholder row saying none are available is shown, so the grid is never
            /// empty.
            /// </summary>
            private void LoadReferences(TaxonChoice? choice)
            {
                List<ReferenceRow> rows = new List<ReferenceRow>();
                
                if (choice?.Item?.Reference != null)
                {
                    rows = choice.Item.Reference
                        .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Display))
                        .Select(url => new ReferenceRow(url))
                        .ToList();
                }

                if (rows.Count == 0)
                {
                    rows.Add(new ReferenceRow { Title = "No references available." });
                }
                // The source is reset to null before the new list is assigned, so the grid binds
                // the new list even when the previous source was another list of the same type.
                _referencesGrid.DataSource = null;
                _referencesGrid.DataSource = rows;
                _referencesGrid.ClearSelection();

            }

            /// <summary>
            /// A click on any cell of a reference row opens its URL, not only a click on the link
            /// column. Header clicks and rows without a URL do nothing.
            /// </summary>
            private void OnReferenceCellClick(object? sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0)
                {
                    return;
                }

                ReferenceRow? row = _referencesGrid.Rows[e.RowIndex].DataBoundItem as ReferenceRow;
                if (row == null)
                {
                    return;
                }
                if (!row.HasUrl)
                {
                    return;
                }

                OpenUrl(row.Url);
            }

            /// <summary>
            /// Every data row gets a tooltip: the URL to be opened when there is one, otherwise a
            /// note that no URL exists.
            /// </summary>
            private void OnReferenceToolTipNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                if (e.RowIndex < 0)
                {
                    return;
                }

                ReferenceRow? row = _referencesGrid.Rows[e.RowIndex].DataBoundItem as ReferenceRow;
                if (row == null)
                {
                    return;
                }

                if (row.HasUrl)
                {
                    e.ToolTipText = ToolTipTextFormatter.Wrap("Click to open:\r\n" + row.Url, 72);
                    return;
                }

                e.ToolTipText = ToolTipTextFormatter.Wrap("No URL available for this reference.", 72);
            }

            private static void OpenUrl(string? url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                string normalized = url.Trim();
                if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = "https://" + normalized;
                }

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = normalized,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Unable to open the URL:\r\n" + normalized + "\r\n\r\n" + ex.Message,
                        "Open reference",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            /// <summary>
            /// Search text shorter than two characters after trimming is treated as no text. For
            /// example, " a " becomes "a" with length 1, so no text filter is applied. The cap
            /// counts rows that passed the kingdom filter. Rows are taken in _allChoices order,
            /// stopped at the cap and only then sorted, so a capped result holds the first rows
            /// met, not the alphabetically first.
            /// </summary>
            private List<TaxonRow2> SearchTaxa(string? needle, string? kingdomKey)
            {
                string normalized = (needle ?? string.Empty).Trim();
                bool hasSearchText = normalized.Length >= 2;
                bool hasKingdomFilter = !string.IsNullOrWhiteSpace(kingdomKey);
                List<TaxonRow2> rows = new List<TaxonRow2>();
                // A kingdom filter with no search text lists every candidate, up to the cap.
                IEnumerable<TaxonChoice> candidates = _allChoices.Where(x => x.Item != null);
                if (hasSearchText)
                {
                    candidates = candidates.Where(x => MatchesSearch(x, normalized));
                }
                foreach (TaxonChoice choice in candidates)
                {
                    // The row is built before the kingdom check because the kingdom is only known
                    // from the ancestry resolved in CreateRow. Every candidate therefore costs one
                    // ancestry call, even those that are filtered out.
                    TaxonRow2 row = CreateRow(choice);
                    if (hasKingdomFilter &&
                        !string.Equals(row.KingdomChoice?.Item.Key, kingdomKey, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    rows.Add(row);
                    if (rows.Count >= rowlimite)
                    {
                        break;
                    }
                }

                // Sorts case-insensitively by kingdom and then each lower rank in turn, so rows of
                // the same lineage sit together in the grid.
                return rows
                    .OrderBy(x => x.KingdomDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.PhylumDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.ClassDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.OrderDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.FamilyDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.GenusDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.SpeciesDisplay, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>
            /// Walks the ancestry returned for the choice's item and places each ancestor on the
            /// row at its rank. An ancestor is skipped when it is null, has a blank key, has no
            /// rank in _rankByKey, or has no matching choice in _choiceByKey. Those rank cells stay
            /// unset.
            /// </summary>
            private TaxonRow2 CreateRow(TaxonChoice choice)
            {
                TaxonRow2 row = new TaxonRow2(choice);
                List<TaxonItem> ancestry = _buildAncestry(choice.Item);
                foreach (TaxonItem item in ancestry)
                {
                    TaxonRank rank;
                    TaxonChoice? matchedChoice;
                    if (item == null || string.IsNullOrWhiteSpace(item.Key))
                    {
                        continue;
                    }

                    if (!_rankByKey.TryGetValue(item.Key, out rank))
                    {
                        continue;
                    }

                    if (_choiceByKey.TryGetValue(item.Key, out matchedChoice))
                    {
                        row.SetChoice(rank, matchedChoice);
                    }
                }

                return row;
            }

            /// <summary>
            /// Every token of the search text must match at least one field of the choice, while
            /// any field may satisfy a given token. For example, a needle of "two words" gives the
            /// tokens "two" and "words", and both must appear somewhere among the fields, not
            /// necessarily in the same one.
            /// </summary>
            private static bool MatchesSearch(TaxonChoice choice, string needle)
            {
                if (choice == null || choice.Item == null)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(needle))
                {
                    return true;
                }

                // Spaces, tabs, semicolons, commas, periods and hyphens all separate tokens, so a
                // hyphenated or dotted name is matched as its parts. Single-character tokens are
                // kept, because the two-character minimum applies only to the whole needle in
                // SearchTaxa.
                List<string> tokens = needle
                    .Split(new[] { ' ', '\t', ';', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList();
                // A needle made only of separators leaves no tokens, and such a needle matches
                // every choice.
                if (tokens.Count == 0)
                {
                    return true;
                }

                return tokens.All(token => MatchesAnyField(choice, token));
            }

            /// <summary>
            /// Stops at the first field containing the token. Description and reference summary are
            /// searched as well, so a token can match text that the grid does not show.
            /// </summary>
            private static bool MatchesAnyField(TaxonChoice choice, string token)
            {
                return
                    ContainsText(choice.RankName, token) ||
                    ContainsText(choice.Item.Name, token) ||
                    ContainsText(choice.Item.Display, token) ||
                    ContainsText(choice.Item.Author, token) ||
                    ContainsText(choice.Item.Description, token) ||
                    ContainsText(choice.Item.ReferenceSummary, token);
            }

            /// <summary>
            /// Case-insensitive substring test. Null or blank source text never matches.
            /// </summary>
            private static bool ContainsText(string? source, string token) {
                return !string.IsNullOrWhiteSpace(source) &&
                    source.Contains(token, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Rebuilds the kingdom strip from scratch. Both the panel's controls and the button
            /// list are cleared first, so calling it again does not duplicate buttons. The "All
            /// kingdoms" button comes first and is created with a null kingdom, followed by one
            /// button per kingdom in sorted order.
            /// </summary>
            private void PopulateKingdomButtons()
            {
                _kingdomPanel.Controls.Clear();
                _kingdomButtons.Clear();

                Button allButton = CreateKingdomButton("All kingdoms", null);
                _kingdomPanel.Controls.Add(allButton);
                _kingdomButtons.Add(allButton);

                foreach (TaxonItem kingdom in _kingdoms)
                {
                    Button button = CreateKingdomButton(kingdom.Display, kingdom);
                    _kingdomPanel.Controls.Add(button);
                    _kingdomButtons.Add(button);
                }

                // Runs after all buttons exist, so font updates cover the whole button list.
                UpdateKingdomButtonFonts();
            }
        }
    }
}

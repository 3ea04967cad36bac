/*
 * Turns a taxonomy document into searchable choices and shows them in a filterable grid of
 * classification rows. PreparedChoices.Create normalizes the document once and builds per-rank
 * lists, key and name indexes, a flat list of TaxonChoice values and the autocomplete strings.
 * TaxonChoice pairs one item with its rank and supplies the texts used for suggestions, exact or
 * partial matching and detail views. TaxonRow2 holds one matched choice plus at most one choice
 * per rank and answers token searches over all of them. TaxonGridControl keeps the full row set
 * given to SetRows, and each ApplyFilter call rebinds a filtered, sorted and capped copy, then
 * selects its first row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl
        : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Being a record, two instances are equal only when all six values match, so a change in
        /// file time, length or path generation makes a different source.
        /// </summary>
        private sealed record ChoiceSearchSource(
            string CacheKey,
            string Profile,
            string FilePath,
            long LastWriteUtcTicks,
            long Length,
            long CollectionPathGeneration);

        /// <summary>
        /// ApplyFilter raises TaxonSelected with a null choice when no row survives the filter, so
        /// handlers must accept a null Choice.
        /// </summary>
        private sealed class TaxonEventArgs : EventArgs
        {
            public TaxonEventArgs(TaxonChoice choice)
            {
                Choice = choice;
            }

            public TaxonChoice Choice { get; }
        }

        /// <summary>
        /// The display properties below are what the grid columns bind to through their
        /// DataPropertyName, so renaming one breaks its column.
        /// </summary>
        private sealed class TaxonRow2
        {
            /// <summary>
            /// Holds at most one choice per rank; setting a rank again replaces the earlier choice.
            /// </summary>
            private readonly Dictionary<TaxonRank, TaxonChoice> _choicesByRank = new Dictionary<TaxonRank, TaxonChoice>();

            public TaxonRow2(TaxonChoice matchedChoice)
            {
                MatchedChoice = matchedChoice ?? throw new ArgumentNullException(nameof(matchedChoice));
            }

            public TaxonChoice MatchedChoice { get; }

            /// <summary>
            /// A null choice is ignored, so any choice already stored for that rank stays in place.
            /// </summary>
            public void SetChoice(TaxonRank rank, TaxonChoice choice)
            {
                if (choice == null)
                {
                    return;
                }

                _choicesByRank[rank] = choice;
            }

            /// <summary>
            /// Returns null for a rank that was never set, which callers such as the tooltip code
            /// treat as an empty cell.
            /// </summary>
            public TaxonChoice GetChoice(TaxonRank rank)
            {
                return _choicesByRank.TryGetValue(rank, out TaxonChoice choice) ? choice : null;
            }

            /// <summary>
            /// The kingdom has no grid column; its choice and display serve only the kingdom filter
            /// and the first sort key in ApplyFilter.
            /// </summary>
            public TaxonChoice KingdomChoice => GetChoice(TaxonRank.Kingdom);
            public string KingdomDisplay => GetDisplay(TaxonRank.Kingdom);

            public string PhylumDisplay => GetDisplay(TaxonRank.Phylum);

            public string ClassDisplay => GetDisplay(TaxonRank.Class);

            public string OrderDisplay => GetDisplay(TaxonRank.Order);

            public string FamilyDisplay => GetDisplay(TaxonRank.Family);

            public string GenusDisplay => GetDisplay(TaxonRank.Genus);

            public string SpeciesDisplay => GetDisplay(TaxonRank.Species);

            /// <summary>
            /// Missing ranks become an empty string, so grid cells and the sort comparers never see
            /// null.
            /// </summary>
            private string GetDisplay(TaxonRank rank)
            {
                return GetChoice(rank)?.Display ?? string.Empty;
            }

            /// <summary>
            /// Every token must appear somewhere in the row's combined text, in any field or rank
            /// and ignoring case. For example "Felis, catus" gives the tokens "Felis" and "catus",
            /// and a row matches only when both are found. Because '.' and '-' also split, "F.
            /// catus" searches for "F" and "catus".
            /// </summary>
            public bool Matches(string searchText)
            {
                // Blank search text matches every row, which is how SetRows shows the unfiltered
                // list.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    return true;
                }

                List<string> tokens = searchText
                    .Split(new[] { ' ', '\t', ';', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                // Input made only of separators, such as ",;-", leaves no tokens and also matches
                // every row.
                if (tokens.Count == 0)
                {
                    return true;
                }

                // The text is rebuilt on each call, so a filter pass builds it once for every row.
                string haystack = BuildSearchText();

                return tokens.All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Tokens never contain spaces, so a token cannot match across the space that joins two
            /// fields.
            /// </summary>
            private string BuildSearchText()
            {
                List<string> items = new List<string>();

                foreach (TaxonChoice choice in _choicesByRank.Values)
                {
                    // Null item fields become empty strings; RankName is an enum name and is never
                    // null.
                    items.Add(choice.Item.Name ?? string.Empty);
                    items.Add(choice.Item.Display ?? string.Empty);
                    items.Add(choice.Item.Author ?? string.Empty);
                    items.Add(choice.Item.Description ?? string.Empty);
                    items.Add(choice.Item.ReferenceSummary ?? string.Empty);
                    items.Add(choice.RankName);
                }

                // The matched choice is added even if its rank was never set with SetChoice; if it
                // was, its text simply appears twice, which does not change the result of
                // Contains.
                items.Add(MatchedChoice.Item.Name ?? string.Empty);
                items.Add(MatchedChoice.Item.Display ?? string.Empty);
                items.Add(MatchedChoice.Item.Author ?? string.Empty);
                items.Add(MatchedChoice.Item.Description ?? string.Empty);
                items.Add(MatchedChoice.Item.ReferenceSummary ?? string.Empty);
                items.Add(MatchedChoice.RankName);

                return string.Join(" ", items);
            }
        }

        /// <summary>
        /// Wraps one taxonomy item with the rank it was indexed under.
        /// </summary>
        private sealed class TaxonChoice
        {
            public TaxonChoice(TaxonItem item, TaxonRank rank)
            {
                // A null item throws, so every member below can read Item without a null check.
                Item = item ?? throw new ArgumentNullException(nameof(item));
                Rank = rank;
            }

            public TaxonItem Item { get; }
            public TaxonRank Rank { get; }

            public string Display => Item.Display;

            /// <summary>
            /// ToString returns this text, so list controls that show the object display the name
            /// followed by the rank.
            /// </summary>
            public string SuggestionText => $"{Item.Display}  —  {Rank}";

            public override string ToString()
            {
                return SuggestionText;
            }

            /// <summary>
            /// The enum name, for example "Genus", which also goes into TaxonRow2's search text.
            /// </summary>
            public string RankName => Rank.ToString();

            /// <summary>The text the quick search scores: the name, then the display with author.</summary>
            public string SearchText => $"{Item.Name} {Item.Display}";

            /// <summary>The distinct names offered to autocomplete: the name and the display.</summary>
            public IEnumerable<string> SearchTerms => new[] { Item.Name, Item.Display }.Distinct(StringComparer.OrdinalIgnoreCase);

            /// <summary>An exact match of the name or the display, ignoring case and outer spaces.</summary>
            public bool Matches(string query)
            {
                // A null or whitespace query becomes empty and never matches. For example "  felis
                // " matches an item whose Name is "Felis".
                string value = query?.Trim() ?? string.Empty;
                return value.Length > 0
                    && (string.Equals(Item.Name?.Trim(), value, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Item.Display?.Trim(), value, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>The name or the display contains the query, ignoring case.</summary>
            public bool Contains(string query)
            {
                // The empty check matters because every string contains the empty string; without
                // it a blank query would match every item. For example "fel" matches the Name
                // "Felis".
                string value = query?.Trim() ?? string.Empty;
                return value.Length > 0
                    && ((Item.Name ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase)
                        || (Item.Display ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Blank descriptions fall back to a fixed sentence, so detail views never show an
            /// empty text.
            /// </summary>
            public string DescriptionText =>
                string.IsNullOrWhiteSpace(Item.Description)
                    ? "No description available."
                    : Item.Description.Trim();

            public string ReferenceText =>
                string.IsNullOrWhiteSpace(Item.ReferenceSummary)
                    ? "No references available."
                    : Item.ReferenceSummary.Trim();

            /// <summary>
            /// Prefers Display and falls back to Name. For example, at rank Genus with a blank
            /// Display and the Name "Felis", the title is "Genus: Felis".
            /// </summary>
            public string DetailTitle
            {
                get
                {
                    string name = string.IsNullOrWhiteSpace(Item.Display)
                        ? (Item.Name ?? string.Empty)
                        : Item.Display;

                    return $"{Rank}: {name}";
                }
            }
        }

        /// <summary>
        /// Built only through Create, which fills every index from one normalized document.
        /// </summary>
        private sealed class PreparedChoices
        {
            public PreparedChoices(
                UnifiedTaxonomyDocument document,
                List<TaxonItem> kingdoms,
                List<TaxonItem> phyla,
                List<TaxonItem> classes,
                List<TaxonItem> orders,
                List<TaxonItem> families,
                List<TaxonItem> genera,
                List<TaxonItem> species,
                Dictionary<string, TaxonItem> byKey,
                Dictionary<string, TaxonRank> rankByKey,
                List<TaxonChoice> searchChoices,
                Dictionary<string, TaxonItem> kingdomByName,
                Dictionary<string, TaxonItem> phylumByName,
                Dictionary<string, TaxonItem> classByName,
                Dictionary<string, TaxonItem> orderByName,
                Dictionary<string, TaxonItem> familyByName,
                Dictionary<string, TaxonItem> genusByName,
                Dictionary<string, TaxonItem> speciesByName,
                string[] autoCompleteValues)
            {
                Document = document;
                Kingdoms = kingdoms;
                Phyla = phyla;
                Classes = classes;
                Orders = orders;
                Families = families;
                Genera = genera;
                Species = species;
                ByKey = byKey;
                RankByKey = rankByKey;
                SearchChoices = searchChoices;
                KingdomByName = kingdomByName;
                PhylumByName = phylumByName;
                ClassByName = classByName;
                OrderByName = orderByName;
                FamilyByName = familyByName;
                GenusByName = genusByName;
                SpeciesByName = speciesByName;
                AutoCompleteValues = autoCompleteValues;
            }

            public UnifiedTaxonomyDocument Document { get; }
            public List<TaxonItem> Kingdoms { get; }
            public List<TaxonItem> Phyla { get; }
            public List<TaxonItem> Classes { get; }
            public List<TaxonItem> Orders { get; }
            public List<TaxonItem> Families { get; }
            public List<TaxonItem> Genera { get; }
            public List<TaxonItem> Species { get; }
            public Dictionary<string, TaxonItem> ByKey { get; }
            public Dictionary<string, TaxonRank> RankByKey { get; }
            public List<TaxonChoice> SearchChoices { get; }
            public Dictionary<string, TaxonItem> KingdomByName { get; }
            public Dictionary<string, TaxonItem> PhylumByName { get; }
            public Dictionary<string, TaxonItem> ClassByName { get; }
            public Dictionary<string, TaxonItem> OrderByName { get; }
            public Dictionary<string, TaxonItem> FamilyByName { get; }
            public Dictionary<string, TaxonItem> GenusByName { get; }
            public Dictionary<string, TaxonItem> SpeciesByName { get; }
            public string[] AutoCompleteValues { get; }

            /// <summary>
            /// A null document is replaced by an empty one, so the result always holds lists and
            /// indexes, possibly empty, instead of nulls.
            /// </summary>
            public static PreparedChoices Create(UnifiedTaxonomyDocument document)
            {
                document ??= new UnifiedTaxonomyDocument();
                // Normalize runs on the document passed in, before any rank is read.
                document.Normalize();

                List<TaxonItem> kingdoms = document.GetRank("kingdom");
                List<TaxonItem> phyla = document.GetRank("phylum");
                List<TaxonItem> classes = document.GetRank("class");
                List<TaxonItem> orders = document.GetRank("order");
                List<TaxonItem> families = document.GetRank("family");
                List<TaxonItem> genera = document.GetRank("genus");
                List<TaxonItem> species = document.GetRank("species");

                // Keys compare case-insensitively, so "ABC" and "abc" share one entry.
                Dictionary<string, TaxonItem> byKey = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, TaxonRank> rankByKey = new Dictionary<string, TaxonRank>(StringComparer.OrdinalIgnoreCase);
                List<TaxonChoice> searchChoices = new List<TaxonChoice>();

                // Order matters. When the same key occurs at two ranks, the later call overwrites
                // byKey and rankByKey, so a key found at both kingdom and species maps to species,
                // while searchChoices keeps both and stays ordered from kingdom to species.
                AddToIndex(kingdoms, TaxonRank.Kingdom);
                AddToIndex(phyla, TaxonRank.Phylum);
                AddToIndex(classes, TaxonRank.Class);
                AddToIndex(orders, TaxonRank.Order);
                AddToIndex(families, TaxonRank.Family);
                AddToIndex(genera, TaxonRank.Genus);
                AddToIndex(species, TaxonRank.Species);

                return new PreparedChoices(
                    document,
                    kingdoms,
                    phyla,
                    classes,
                    orders,
                    families,
                    genera,
                    species,
                    byKey,
                    rankByKey,
                    searchChoices,
                    BuildNameIndex(kingdoms),
                    BuildNameIndex(phyla),
                    BuildNameIndex(classes),
                    BuildNameIndex(orders),
                    BuildNameIndex(families),
                    BuildNameIndex(genera),
                    BuildNameIndex(species),
                    BuildNameIndex(searchChoices));

                // A local function that fills the three collections declared above; it runs only
                // through the calls before the return.
                void AddToIndex(IEnumerable<TaxonItem> items, TaxonRank rank)
                {
                    foreach (TaxonItem item in items)
                    {
                        // Items without a key or name are skipped, so they can never be looked up
                        // by key or found by search.
                        if (item == null
                            || string.IsNullOrWhiteSpace(item.Key)
                            || string.IsNullOrWhiteSpace(item.Name))
                        {
                            continue;
                        }

                        // The indexer overwrites duplicates instead of throwing, as Dictionary.Add
                        // would.
                        byKey[item.Key] = item;
                        rankByKey[item.Key] = rank;
                        searchChoices.Add(new TaxonChoice(item, rank));
                    }
                }
            }
        }

        private sealed partial class TaxonGridControl
            : UserControl
        {
            private readonly DataGridView _grid;
            /// <summary>
            /// Raised directly with a null choice when a filter leaves no rows.
            /// </summary>
            public event EventHandler<TaxonEventArgs> TaxonSelected;
            public event EventHandler<TaxonEventArgs> TaxonActivated;
            /// <summary>
            /// Becomes null when a filter leaves no rows.
            /// </summary>
            public TaxonChoice SelectedChoice { get; private set; }

            /// <summary>
            /// Caps the rows bound after sorting: with 5000 matches only the first 4000 in sort
            /// order are shown until the filter narrows the list.
            /// </summary>
            private int rowlimite = 4000;

            /// <summary>
            /// Tooltips are shown by hand on mouse enter, and the grid's own cell tooltips are
            /// switched off in the constructor.
            /// </summary>
            private readonly ToolTip _cellTip = new ToolTip();
            /// <summary>
            /// The unfiltered master list; each filter pass starts from it rather than from what is
            /// currently shown.
            /// </summary>
            private readonly List<TaxonRow2> _allRows = new List<TaxonRow2>();

            public TaxonGridControl()
            {
                // Read-only, single full-row selection and no new-row placeholder, so every grid
                // row is bound to a TaxonRow2.
                _grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AutoGenerateColumns = false,
                    BackgroundColor = SystemColors.Window,
                    BorderStyle = BorderStyle.FixedSingle,
                    CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                    EditMode = DataGridViewEditMode.EditProgrammatically,
                    MultiSelect = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    ShowCellToolTips = false,
                    StandardTab = true
                };
                // AutoGenerateColumns is off, so only these six rank columns appear; they bind by
                // property name to TaxonRow2.
                AddColumn("Phylum", "PhylumDisplay", 140);
                AddColumn("Class", "ClassDisplay", 140);
                AddColumn("Order", "OrderDisplay", 140);
                AddColumn("Family", "FamilyDisplay", 140);
                AddColumn("Genus", "GenusDisplay", 140);
                AddColumn("Species", "SpeciesDisplay", 170);
                _grid.CellClick += OnCellClick;
                _grid.CellDoubleClick += OnCellDoubleClick;
                _grid.SelectionChanged += OnSelectionChanged;
                _grid.CellToolTipTextNeeded += OnCellToolTipNeeded;
                ConfigureTooltip(_cellTip, 500, null);
                _grid.CellMouseEnter += ShowCellTip;
                _grid.CellMouseLeave += HideCellTip;

                Controls.Add(_grid);
            }

            /// <summary>
            /// Fill mode with FillWeight equal to the width shares free space in proportion: five
            /// columns at 140 and Species at 170 give Species 170/870 of the fill width.
            /// </summary>
            private void AddColumn(
                string headerText,
                string propertyName,
                int width)
            {
                DataGridViewColumnCollection columns = _grid.Columns;

                columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        HeaderText = headerText,
                        DataPropertyName = propertyName,
                        Width = width,
                        AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                        FillWeight = width,
                        SortMode = DataGridViewColumnSortMode.Automatic
                    });
            }

            /// <summary>
            /// A null argument leaves the list empty, and the grid is redrawn at once through an
            /// unfiltered ApplyFilter.
            /// </summary>
            public void SetRows(IEnumerable<TaxonRow2> rows)
            {
                _allRows.Clear();

                if (rows != null)
                {
                    _allRows.AddRange(rows);
                }

                ApplyFilter(null, null);
            }

            /// <summary>
            /// Keeps rows whose kingdom key matches, ignoring case, when a key is given, and that
            /// match the search tokens. It then sorts from kingdom to species and applies the row
            /// cap. Rows without a kingdom choice drop out whenever a kingdom key is set.
            /// </summary>
            public void ApplyFilter(string searchText, string kingdomKey)
            {
                // Rebind to a fresh filtered list each time.
                List<TaxonRow2> filteredRows = _allRows
                    .Where(row => (string.IsNullOrWhiteSpace(kingdomKey)
                            || string.Equals(row.KingdomChoice?.Item.Key, kingdomKey, StringComparison.OrdinalIgnoreCase))
                        && row.Matches(searchText))
                    .OrderBy(row => row.KingdomDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.PhylumDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.ClassDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.OrderDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.FamilyDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.GenusDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.SpeciesDisplay, StringComparer.OrdinalIgnoreCase)
                    .Take(rowlimite)
                    .ToList();

                _grid.DataSource = null;
                _grid.DataSource = filteredRows;

                // The early return also avoids touching Rows[0], which does not exist when the
                // list is empty.
                if (filteredRows.Count == 0)
                {
                    SelectedChoice = null;

                    TaxonSelected?.Invoke(
                        this,
                        new TaxonEventArgs(null));

                    return;
                }

                // The grid may raise SelectionChanged while rebinding and selecting, but the
                // explicit call at the end still makes the first row's matched choice the
                // selection.
                _grid.ClearSelection();

                _grid.Rows[0].Selected = true;

                if (_grid.Columns.Count > 0)
                {
                    _grid.CurrentCell = _grid.Rows[0].Cells[0];
                }

                SelectChoice(filteredRows[0].MatchedChoice, true);
            }

            /// <summary>
            /// Header cells (index -1), unbound rows, columns that map to no rank, empty rank cells
            /// and blank detail text all return without a tooltip. Otherwise the tip is placed 10
            /// pixels right of the cell's left edge, 4 pixels below its bottom, and shown for 12000
            /// ms.
            /// </summary>
            private void ShowCellTip(
                object sender,
                DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                if (_grid.Rows[e.RowIndex].DataBoundItem is not TaxonRow2 row)
                {
                    return;
                }

                TaxonRank? rank = ColumnToRank(e.ColumnIndex);

                if (!rank.HasValue)
                {
                    return;
                }

                TaxonChoice choice = row.GetChoice(rank.Value);

                if (choice == null)
                {
                    return;
                }

                string detailText = BuildDetailText(choice);

                if (string.IsNullOrWhiteSpace(detailText))
                {
                    return;
                }

                Rectangle cellBounds =
                    _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);

                _cellTip.Show(
                    detailText,
                    _grid,
                    cellBounds.Left + 10,
                    cellBounds.Bottom + 4,
                    12000);
            }

            /// <summary>
            /// Hides the tip on leaving any cell, so a tip never lingers over another cell.
            /// </summary>
            private void HideCellTip(
                object sender,
                DataGridViewCellEventArgs e)
            {
                _cellTip.Hide(_grid);
            }

            /// <summary>
            /// Mouse and keyboard selection go through the row's matched choice, not the choice in
            /// the clicked column; a grid with no current row is ignored.
            /// </summary>
            private void OnSelectionChanged(
                object sender,
                EventArgs e)
            {
                if (_grid.CurrentRow?.DataBoundItem is not TaxonRow2 row)
                {
                    return;
                }

                SelectChoice(
                    row.MatchedChoice,
                    true);
            }
        }
    }
}

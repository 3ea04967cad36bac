/*
 * Provides a modal editor for one exhibition. The left list shows the collection's record entries,
 * filtered by a text box; the right grid shows the assignments of the exhibit chosen in the combo
 * box; Add and Remove move specimens between the two. Edits go straight into the
 * ExhibitionDefinition passed in: the status combo writes Status, and grid cells write through
 * PlacedRow into the assignment objects. Record paths are compared after resolving stored paths
 * and expanding them with Path.GetFullPath, and the _loading flag keeps grid rebinds from counting
 * as edits.
 */
using CalteMex.Collections;

namespace CalteMex.UI
{
    /// <summary>
    /// Places specimens in the exhibits of one exhibition and tracks each one's display case,
    /// position, note and installation state. It edits the exhibition object it is given; the
    /// Exhibition Manager saves the file. HasChanges tells the manager whether anything changed.
    /// </summary>
    public sealed class ExhibitionWorkspaceForm : Form
    {
        private readonly ExhibitionDefinition _exhibition;
        /// <summary>
        /// A fixed list of collection records; it feeds both the available list and the specimen
        /// labels in the grid.
        /// </summary>
        private readonly IReadOnlyList<RecordEntry> _entries;
        /// <summary>
        /// Stored record paths are made portable relative to this path and resolved against it.
        /// </summary>
        private readonly string _exhibitionsPath;
        /// <summary>
        /// An optional callback; double-clicks do nothing when it is null.
        /// </summary>
        private readonly Action<string>? _openRecord;

        private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly ComboBox _exhibits = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly TextBox _filter = new() { Dock = DockStyle.Top };
        private readonly ListView _available = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        private readonly DataGridView _placed = new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false
        };
        /// <summary>
        /// True while FillPlaced rebinds the grid, so that value events raised by binding do not
        /// set HasChanges.
        /// </summary>
        private bool _loading;

        public ExhibitionWorkspaceForm(
            ExhibitionDefinition exhibition,
            IReadOnlyList<RecordEntry> entries,
            string exhibitionsPath,
            Action<string>? openRecord,
            string collectionName,
            string collectionCode,
            string institution)
        {
            _exhibition = exhibition ?? throw new ArgumentNullException(nameof(exhibition));
            // Guarantees a list, so the exhibit loop further down never meets null.
            _exhibition.Sections ??= new List<ExhibitionSection>();
            _entries = entries ?? Array.Empty<RecordEntry>();
            _exhibitionsPath = exhibitionsPath;
            _openRecord = openRecord;

            Text = "Exhibition Workspace — " + exhibition.Name;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1180, 720);
            MinimumSize = new Size(860, 500);

            string owner = string.Join(" · ", new[] { institution, collectionName, collectionCode }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(6) };
            header.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(owner) ? exhibition.Name : exhibition.Name + " — " + owner, AutoSize = true, Padding = new Padding(0, 4, 20, 0) });
            header.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 4, 0, 0) });
            _status.Items.AddRange(new object[] { "Draft", "Planned", "Preparing", "Active", "Closed", "Archived" });
            // A null Status, or one outside the list such as "Touring", selects index 0, Draft.
            // The handler is not attached yet, so this does not count as a change.
            int statusIndex = _status.FindStringExact(exhibition.Status ?? "Draft");
            _status.SelectedIndex = statusIndex >= 0 ? statusIndex : 0;
            header.Controls.Add(_status);

            _available.Columns.Add("Inventory", 120);
            _available.Columns.Add("Title", 240);
            var left = new GroupBox { Text = "Collection specimens", Dock = DockStyle.Fill };
            left.Controls.Add(_available);
            left.Controls.Add(_filter);
            _filter.PlaceholderText = "Filter specimens";

            var add = new Button { Text = "Add >", Width = 90 };
            var remove = new Button { Text = "< Remove", Width = 90 };
            var middle = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(4, 120, 4, 4) };
            middle.Controls.Add(add);
            middle.Controls.Add(remove);

            // Specimen must stay the first column: the double-click handler opens the record only
            // for column index 0.
            AddTextColumn("Specimen", nameof(PlacedRow.Specimen), 160, readOnly: true);
            AddTextColumn("Display case", nameof(PlacedRow.DisplayCase), 110);
            AddTextColumn("Position", nameof(PlacedRow.Position), 90);
            AddTextColumn("Display note", nameof(PlacedRow.DisplayNote), 200);
            AddCheckColumn("Label ready", nameof(PlacedRow.LabelReady));
            AddCheckColumn("Installed", nameof(PlacedRow.Installed));
            AddCheckColumn("Returned", nameof(PlacedRow.Returned));
            var right = new GroupBox { Text = "Exhibit", Dock = DockStyle.Fill };
            right.Controls.Add(_placed);
            right.Controls.Add(_exhibits);

            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            body.Controls.Add(left, 0, 0);
            body.Controls.Add(middle, 1, 0);
            body.Controls.Add(right, 2, 0);

            var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            bottom.Controls.Add(close);
            AcceptButton = close;

            Controls.Add(body);
            Controls.Add(bottom);
            // Docking runs from the last-added control, so the header takes the top, the button
            // bar the bottom, and the body fills the rest.
            Controls.Add(header);

            foreach (var section in _exhibition.Sections)
                _exhibits.Items.Add(section);
            _exhibits.DisplayMember = nameof(ExhibitionSection.Title);
            // Without exhibits, Add and Remove are disabled and the grid stays unbound.
            if (_exhibits.Items.Count > 0)
                _exhibits.SelectedIndex = 0;
            else
                add.Enabled = remove.Enabled = false;

            // The handlers are attached only after the initial selections are made, so building
            // the form raises no change and does not fill the grid; the explicit fills at the end
            // do that.
            _status.SelectedIndexChanged += (_, _) =>
            {
                _exhibition.Status = _status.SelectedItem as string ?? "Draft";
                HasChanges = true;
            };
            _filter.TextChanged += (_, _) => FillAvailable();
            _exhibits.SelectedIndexChanged += (_, _) => FillPlaced();
            _available.DoubleClick += (_, _) => Open((_available.SelectedItems.Count > 0 ? _available.SelectedItems[0].Tag as RecordEntry : null)?.FilePath);
            _placed.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 0) Open(ResolvePath((_placed.Rows[e.RowIndex].DataBoundItem as PlacedRow)?.Assignment.RecordPath)); };
            // A checkbox cell normally pushes its value only when it loses focus; committing as
            // soon as it turns dirty writes the tick into the assignment and raises
            // CellValueChanged at once.
            _placed.CurrentCellDirtyStateChanged += (_, _) => { if (_placed.IsCurrentCellDirty) _placed.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _placed.CellValueChanged += (_, _) => { if (!_loading) HasChanges = true; };
            add.Click += (_, _) => AddSelected();
            remove.Click += (_, _) => RemoveSelected();

            FillAvailable();
            FillPlaced();
        }

        public bool HasChanges { get; private set; }

        private ExhibitionSection? SelectedExhibit => _exhibits.SelectedItem as ExhibitionSection;

        private void AddTextColumn(string header, string property, int width, bool readOnly = false)
            => _placed.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = property, Width = width, ReadOnly = readOnly });

        private void AddCheckColumn(string header, string property)
            => _placed.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = header, DataPropertyName = property, Width = 80 });

        /// <summary>
        /// Matches the filter anywhere in each entry's SearchText, ignoring case; an empty filter
        /// lists every entry. Entries already placed are still listed. Rows are sorted by the
        /// Inventory label.
        /// </summary>
        private void FillAvailable()
        {
            string filter = _filter.Text.Trim();
            _available.BeginUpdate();
            try
            {
                _available.Items.Clear();
                foreach (var entry in _entries.Where(e => filter.Length == 0 || e.SearchText.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                             .OrderBy(Inventory, StringComparer.CurrentCultureIgnoreCase))
                {
                    var item = new ListViewItem(Inventory(entry)) { Tag = entry };
                    item.SubItems.Add(entry.Record?.RecordIdentity?.RecordTitle ?? string.Empty);
                    _available.Items.Add(item);
                }
            }
            finally
            {
                _available.EndUpdate();
            }
        }

        private void FillPlaced()
        {
            _loading = true;
            try
            {
                var exhibit = SelectedExhibit;
                if (exhibit == null)
                {
                    _placed.DataSource = null;
                    return;
                }

                exhibit.Specimens ??= new List<ExhibitionSpecimenAssignment>();
                // GroupBy followed by First keeps one entry per full path, so two entries for the
                // same file do not make ToDictionary throw on a duplicate key.
                var byPath = _entries.GroupBy(e => NormalizePath(e.FilePath), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // The grid binds a new list, but each row wraps the original assignment object. An
                // assignment without a matching entry is labelled with its file name, so a stored
                // "records/ABC-12.json" shows as "ABC-12".
                _placed.DataSource = exhibit.Specimens
                    .Select(a => new PlacedRow(a, byPath.TryGetValue(NormalizePath(ResolvePath(a.RecordPath)), out var entry)
                        ? Inventory(entry)
                        : Path.GetFileNameWithoutExtension(a.RecordPath)))
                    .ToList();
            }
            finally
            {
                _loading = false;
            }
        }

        private void AddSelected()
        {
            var exhibit = SelectedExhibit;
            if (exhibit == null)
                return;

            exhibit.Specimens ??= new List<ExhibitionSpecimenAssignment>();
            // Existing paths are put through the same resolve-and-normalize steps as the entries,
            // so both sides are compared in full-path form, ignoring case.
            var placed = new HashSet<string>(exhibit.Specimens.Select(a => NormalizePath(ResolvePath(a.RecordPath))), StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _available.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<RecordEntry>())
            {
                // A specimen is placed at most once in an exhibit.
                if (!placed.Add(NormalizePath(entry.FilePath)))
                    continue;
                exhibit.Specimens.Add(new ExhibitionSpecimenAssignment
                {
                    RecordPath = PortableFilePathService.NormalizeForStorage(entry.FilePath, _exhibitionsPath),
                    AddedUtc = DateTime.UtcNow
                });
                // Once specimens are placed by hand, the exhibit lists only its assignments.
                exhibit.UseExplicitSpecimens = true;
                HasChanges = true;
            }
            FillPlaced();
        }

        private void RemoveSelected()
        {
            var exhibit = SelectedExhibit;
            if (exhibit?.Specimens == null)
                return;

            // Rows are collected first, then removed by reference from the exhibit's own list, not
            // from the grid's bound copy. The rebind afterwards refreshes the grid.
            var rows = _placed.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<PlacedRow>().ToList();
            foreach (var row in rows)
            {
                exhibit.Specimens.Remove(row.Assignment);
                HasChanges = true;
            }
            FillPlaced();
        }

        private void Open(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path))
                _openRecord?.Invoke(path!);
        }

        /// <summary>
        /// Blank input gives an empty string. The stored text is returned unchanged when Resolve
        /// returns null or throws, so callers always get a string.
        /// </summary>
        private string ResolvePath(string? storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
                return string.Empty;
            try
            {
                return PortableFilePathService.Resolve(storedPath, _exhibitionsPath, Array.Empty<string>()) ?? storedPath!;
            }
            catch
            {
                return storedPath!;
            }
        }

        /// <summary>
        /// Path.GetFullPath expands a relative path against the process's current directory. Input
        /// it rejects falls back to the trimmed text, so comparison still works by plain string.
        /// </summary>
        private static string NormalizePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path!.Trim();
            }
        }

        /// <summary>
        /// An entry without an inventory number uses its file name, so "D:\c\rec42.json" gives
        /// "rec42".
        /// </summary>
        private static string Inventory(RecordEntry entry)
        {
            string? inventory = entry.Record?.RecordIdentity?.InventoryNumber;
            return string.IsNullOrWhiteSpace(inventory) ? Path.GetFileNameWithoutExtension(entry.FilePath) : inventory!;
        }

        /// <summary>
        /// Grid row over one assignment: edits write straight into it.
        /// </summary>
        private sealed class PlacedRow
        {
            /// <summary>
            /// Specimen is a fixed display label; the other properties read and write the
            /// assignment directly, so a grid edit needs no copy-back step.
            /// </summary>
            public PlacedRow(ExhibitionSpecimenAssignment assignment, string specimen)
            {
                Assignment = assignment;
                Specimen = specimen;
            }

            public ExhibitionSpecimenAssignment Assignment { get; }
            public string Specimen { get; }
            public string? DisplayCase { get => Assignment.DisplayCase; set => Assignment.DisplayCase = value; }
            public string? Position { get => Assignment.Position; set => Assignment.Position = value; }
            public string? DisplayNote { get => Assignment.DisplayNote; set => Assignment.DisplayNote = value; }
            public bool LabelReady { get => Assignment.LabelReady; set => Assignment.LabelReady = value; }
            public bool Installed { get => Assignment.Installed; set => Assignment.Installed = value; }
            public bool Returned { get => Assignment.Returned; set => Assignment.Returned = value; }
        }
    }
}

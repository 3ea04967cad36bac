/*
 * A Windows Forms editor for the exhibitions file: it edits exhibitions and their sections (shown
 * as exhibits), shows the specimen cards tied to the selected exhibit, and prints posters and
 * cards. The left list is bound to _data.Exhibitions and the section list to the selected
 * exhibition's Sections, so edits are written straight into those objects by the commit methods.
 * The _suppress flag stops handlers from writing back while controls are filled in code. Card data
 * comes from section assignments and from record labels whose title matches the exhibition name.
 * Lookups for both are built off the UI thread and cached until the next load.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using DataQualityForms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Persistence;

namespace CalteMex.UI
{
    /// <summary>
    /// Editor for the exhibitions file: exhibitions, their exhibits and the
    /// specimen cards associated with them.
    /// </summary>
    public sealed class ExhibitionManagerForm : Form
    {
        /// <summary>
        /// Exhibitions file that LoadData reads and Save writes. It is also the base for resolving
        /// relative record paths and poster image paths.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Source of specimen records. The constructor replaces a null argument with a provider
        /// that returns an empty array, so callers get an empty list rather than a null delegate.
        /// </summary>
        private readonly Func<IReadOnlyList<RecordEntry>>? _getSpecimenEntries;
        /// <summary>
        /// Handed on unchanged to the workspace dialog. No code in this form invokes it.
        /// </summary>
        private readonly Action<string>? _openRecord;
        private readonly string _collectionName;
        private readonly string _collectionCode;
        private readonly string _institution;
        /// <summary>
        /// Loaded document. Its Exhibitions list is the exhibition ListBox's data source, so
        /// changes to these objects show in the list and are exactly what Save writes.
        /// </summary>
        private ExhibitionsFile _data = new();

        private readonly SplitContainer _split;
        private readonly ListBox _list;
        private readonly ToolStrip _leftToolbar;

        private readonly Panel _editor;
        private readonly ToolStrip _topToolbar;

        private readonly TextBox _txtName;
        private readonly TextBox _txtLocation;
        private readonly TextBox _txtCurator;
        private readonly ComboBox _cmbStatus;
        private readonly DateTimePicker _dtStart;
        private readonly DateTimePicker _dtEnd;
        private readonly TextBox _txtNotes;

        private readonly ListBox _sections;
        private readonly Button _btnSecAdd;
        private readonly Button _btnSecRemove;
        private readonly Button _btnSecUp;
        private readonly Button _btnSecDown;
        private readonly Button _btnSecPosters;
        private readonly TextBox _secTitle;
        private readonly TextBox _secSubtitle;
        private readonly TextBox _secDesc;
        private readonly TextBox _secPosterImagePath;
        private readonly Button _btnSecPosterBrowse;
        private readonly Button _btnSecPosterClear;
        private readonly PictureBox _secPosterPreview;

        private readonly Label _lblCardsHeader;
        private readonly NumericUpDown _nudCardWidth;
        private readonly NumericUpDown _nudCardHeight;
        private readonly Button _btnPrintCards;
        private readonly TableLayoutPanel _cardsPanel;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Cards for the current exhibition scope. RefreshCurrentExhibitSpecimens fills this list
        /// and RenderCurrentSpecimenCards draws whatever it holds, so a refresh must come before a
        /// render whenever the selection or names change.
        /// </summary>
        private readonly List<CardItem> _currentCardItems = new();
        /// <summary>
        /// Entries fetched once from the provider and reused until InvalidateSpecimenCardCache
        /// clears them on load or reload.
        /// </summary>
        private IReadOnlyList<RecordEntry>? _specimenEntriesCache;
        /// <summary>
        /// Record entries keyed by full file path, compared case-insensitively. It stays null until
        /// the background build finishes or the synchronous fallback in LoadSpecimenEntryLookup
        /// fills it.
        /// </summary>
        private Dictionary<string, RecordEntry>? _specimenEntryLookupCache;
        /// <summary>
        /// Cards derived from labels stored inside specimen records. They are keyed by the trimmed
        /// exhibition title and each list is already sorted by SortText.
        /// </summary>
        private Dictionary<string, List<CardItem>>? _legacyCardsByExhibitionCache;
        /// <summary>
        /// Debounces editor resizes. Each resize restarts the 220 ms interval, so the grid is
        /// rebuilt once after the last resize step instead of on every step.
        /// </summary>
        private readonly System.Windows.Forms.Timer _cardResizeTimer;
        /// <summary>
        /// Grid shape last drawn. A value of -1 forces the next render even when the caller asked
        /// to skip unchanged layouts.
        /// </summary>
        private int _lastRenderedColumns = -1;
        private int _lastRenderedCardWidth = -1;
        private int _lastRenderedCardHeight = -1;
        /// <summary>
        /// Limits thumbnail decoding to four images at a time, so a large grid does not start one
        /// file read per card at once.
        /// </summary>
        private readonly SemaphoreSlim _thumbnailLoadGate = new(4, 4);
        /// <summary>
        /// Cancelled in FormClosed. Pending thumbnail loads then stop and dispose any image they
        /// already decoded.
        /// </summary>
        private readonly CancellationTokenSource _thumbnailLoadCancellation = new();
        /// <summary>
        /// Makes the Shown handler build the caches and render the first time only.
        /// </summary>
        private bool _initialCardRefreshCompleted;
        /// <summary>
        /// True while a refresh waits for the cache build. Repeated selection changes during that
        /// wait then lead to a single follow-up render.
        /// </summary>
        private bool _cardRefreshWaitingForCaches;
        /// <summary>
        /// Build task shared by every caller of EnsureSpecimenCachesAsync while it runs, so the
        /// archive is scanned once rather than once per caller.
        /// </summary>
        private Task? _specimenCacheBuildTask;

        /// <summary>
        /// Exhibition whose values the editor controls currently hold. Right after the list
        /// selection changes it differs from Selected, and LoadExhibitionToEditor uses that
        /// difference to commit the old exhibition first.
        /// </summary>
        private ExhibitionDefinition? _editingExhibition;
        /// <summary>
        /// Set while code fills controls. Change handlers and commit methods return early while it
        /// is true, so loading a record neither marks the form dirty nor writes half-loaded values
        /// back into the data.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Unsaved-changes flag. It drives the asterisk in the title and the prompts on close and
        /// reload.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// When set, the editing controls are disabled or read-only, Save and every toolbar action
        /// except Reload are refused, and closing skips the unsaved-changes prompt.
        /// </summary>
        private readonly bool _isReadOnlyPreview;

        public ExhibitionManagerForm(
            Func<IReadOnlyList<RecordEntry>>? specimenEntriesProvider = null,
            string? path = null,
            Action<string>? openRecord = null,
            string? collectionName = null,
            string? collectionCode = null,
            string? institution = null,
            bool readOnlyPreview = false)
        {
            // Null arguments get defaults here, so later code can use these fields without null
            // checks. The one exception is the nullable record opener.
            _path = path ?? ExhibitionsStore.DefaultPath;
            _getSpecimenEntries = specimenEntriesProvider ?? (() => Array.Empty<RecordEntry>());
            _openRecord = openRecord;
            _collectionName = collectionName?.Trim() ?? string.Empty;
            _collectionCode = collectionCode?.Trim() ?? string.Empty;
            _institution = institution?.Trim() ?? string.Empty;
            _isReadOnlyPreview = readOnlyPreview;

            // Layout is forced left-to-right; several containers below repeat this so inherited
            // right-to-left settings cannot mirror the panels.
            RightToLeft = RightToLeft.No;
            RightToLeftLayout = false;

            // Controls (instantiate first so we can bind after layout)
            _split = new SplitContainer { Dock = DockStyle.Fill };
            // IntegralHeight off lets the docked list fill its panel exactly instead of snapping
            // to whole rows.
            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _leftToolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };

            _editor = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            _topToolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };

            _txtName = new TextBox();
            _txtLocation = new TextBox();
            _txtCurator = new TextBox();
            _cmbStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // ShowCheckBox lets a date be left empty. CommitEditorToExhibition stores null
            // whenever the box is unchecked.
            _dtStart = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true };
            _dtEnd = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true };
            _txtNotes = new TextBox { Multiline = true, Height = 90, ScrollBars = ScrollBars.Vertical };

            _sections = new ListBox { IntegralHeight = false };
            _btnSecAdd = new Button { Text = "Add" };
            _btnSecRemove = new Button { Text = "Remove" };
            _btnSecUp = new Button { Text = "Up" };
            _btnSecDown = new Button { Text = "Down" };
            _btnSecPosters = new Button { Text = "Posters..." };

            _secTitle = new TextBox();
            _secSubtitle = new TextBox();
            _secDesc = new TextBox { Multiline = true, Height = 90, ScrollBars = ScrollBars.Vertical };
            _secPosterImagePath = new TextBox { ReadOnly = true };
            _btnSecPosterBrowse = new Button { Text = "Browse..." };
            _btnSecPosterClear = new Button { Text = "Clear" };
            _secPosterPreview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };

            _lblCardsHeader = new Label
            {
                Text = "Associated specimens",
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The card size limits here bound every value RenderCurrentSpecimenCards and
            // BuildCardControl receive: width 160 to 500 and height 180 to 650 pixels, in steps of
            // 10.
            _nudCardWidth = new NumericUpDown
            {
                Minimum = 160,
                Maximum = 500,
                Increment = 10,
                Value = 220,
                Width = 70
            };

            _nudCardHeight = new NumericUpDown
            {
                Minimum = 180,
                Maximum = 650,
                Increment = 10,
                Value = 300,
                Width = 70
            };

            _btnPrintCards = new Button
            {
                Text = "Cards..."
            };

            _cardsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            _toolTip = new ToolTip();
            _cardResizeTimer = new System.Windows.Forms.Timer
            {
                Interval = 220
            };

            Text = "Exhibition Manager";
            Width = 1280;
            Height = 985;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1020, 720);

            // Order matters. Controls must exist before WireUp attaches handlers, and LoadData
            // runs after wiring but fills controls with _suppress set. Read-only mode is applied
            // last, so it also clears any dirty flag set during loading.
            BuildUi();
            WireUp();
            LoadData();
            if (_isReadOnlyPreview)
            {
                ApplyReadOnlyPreview();
            }
            // Cards are not drawn during construction. LoadData leaves a loading placeholder, and
            // the Shown handler builds the caches and then renders.
            Shown += OnFormShownAsync;
        }

        /// <summary>
        /// Async void because it is an event handler. It runs once, awaits the background cache
        /// build, and renders the cards only if the form was not disposed during the wait.
        /// </summary>
        private async void OnFormShownAsync(object? sender, EventArgs e)
        {
            if (_initialCardRefreshCompleted || IsDisposed)
            {
                return;
            }

            _initialCardRefreshCompleted = true;
            await EnsureSpecimenCachesAsync();
            if (!IsDisposed)
            {
                RefreshCurrentExhibitSpecimens();
            }
        }

        /// <summary>
        /// Builds the control tree without data. WinForms docks the last-added control first, so
        /// docked children are added bottom-up: the list before its toolbar, the editor before its
        /// toolbar, and in the editor the cards host, then the sections panel, then the field grid,
        /// which ends up at the top.
        /// </summary>
        private void BuildUi()
        {
            _leftToolbar.AutoSize = false;
            _leftToolbar.Height = 40;
            _leftToolbar.Font = new Font(Font.FontFamily, 10F, FontStyle.Regular);
            _leftToolbar.Padding = new Padding(4, 3, 4, 3);
            _topToolbar.AutoSize = false;
            _topToolbar.Height = 40;
            _topToolbar.Font = new Font(Font.FontFamily, 10F, FontStyle.Regular);
            _topToolbar.Padding = new Padding(4, 3, 4, 3);

            var btnNew = new ToolStripButton("New") { };
            var btnDuplicate = new ToolStripButton("Duplicate") { };
            var btnDelete = new ToolStripButton("Delete") { };
            var btnUp = new ToolStripButton("Up") { };
            var btnDown = new ToolStripButton("Down") { };
            foreach (var button in new[] { btnNew, btnDuplicate, btnDelete, btnUp, btnDown })
            {
                StyleToolButton(button);
            }

            // OnLeftToolbarClick chooses an action by each button's Text. Renaming any of these
            // captions needs the same change in that switch.
            _leftToolbar.Items.AddRange(new ToolStripItem[] { btnNew, btnDuplicate, btnDelete, new ToolStripSeparator(), btnUp, btnDown });

            var btnReload = new ToolStripButton("Reload");
            var btnSave = new ToolStripButton("Save");

            // The caption "Workspace..." is the key OnTopToolbarClick matches, as with Reload and
            // Save.
            var btnVisualWorkspace = new ToolStripButton("Workspace...")
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Open the visual exhibition workspace for specimens, placement, labels and checklist.", 72)
            };
            foreach (var button in new[] { btnReload, btnSave, btnVisualWorkspace })
            {
                StyleToolButton(button);
            }

            _topToolbar.Items.AddRange(new ToolStripItem[]
            {
                btnReload,
                btnSave,
                new ToolStripSeparator(),
                btnVisualWorkspace
            });

            StyleButton(_btnSecAdd, minimumWidth: 74);
            StyleButton(_btnSecRemove, minimumWidth: 82);
            StyleButton(_btnSecUp, minimumWidth: 68);
            StyleButton(_btnSecDown, minimumWidth: 74);
            StyleButton(_btnSecPosters, minimumWidth: 96);
            StyleButton(_btnSecPosterBrowse, minimumWidth: 92);
            StyleButton(_btnSecPosterClear, minimumWidth: 72);
            StyleButton(_btnPrintCards, minimumWidth: 92);

            _split.Panel1.Controls.Add(_list);
            _split.Panel1.Controls.Add(_leftToolbar);

            _split.Panel2.Controls.Add(_editor);
            _split.Panel2.Controls.Add(_topToolbar);

            Controls.Add(_split);

            // Field grid with a fixed 160-pixel label column and a stretching editor column.
            // AddRow appends one auto-sized row per field.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(12),
                RightToLeft = RightToLeft.No
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Fixed status values. LoadExhibitionToEditor selects a stored status by exact text
            // and falls back to the first entry, so a status not in this list is shown, and later
            // saved, as Draft.
            _cmbStatus.Items.AddRange(new object[] { "Draft", "Planned", "Preparing", "Active", "Closed", "Archived" });

            AddRow(layout, "Name", _txtName);
            AddRow(layout, "Location", _txtLocation);
            AddRow(layout, "Curator", _txtCurator);
            AddRow(layout, "Status", _cmbStatus);
            AddRow(layout, "Start date", _dtStart);
            AddRow(layout, "End date", _dtEnd);
            AddRow(layout, "Notes", _txtNotes);

            // Sections (Exhibits)
            var sectionsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 280,
                RightToLeft = RightToLeft.No
            };

            var sectionsHeader = new Label
            {
                Text = "Exhibits",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var btnBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                RightToLeft = RightToLeft.No
            };
            // FlowLayoutPanel keeps these buttons in one row (WrapContents is off), left to right
            // in the order added.
            btnBar.Controls.AddRange(new Control[] { _btnSecAdd, _btnSecRemove, _btnSecUp, _btnSecDown, _btnSecPosters });

            // Section row: the exhibit list sits on the left in a fixed 300-pixel column, and the
            // title, subtitle, description and poster column sit on the right.
            var sectionEditLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 6, 0, 0),
                RightToLeft = RightToLeft.No
            };
            sectionEditLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            sectionEditLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 200));
            sectionEditLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var sectionsListHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 12, 0),
                RightToLeft = RightToLeft.No
            };
            _sections.Dock = DockStyle.Fill;
            sectionsListHost.Controls.Add(_sections);

            // Three columns: captions, text fields, and a fixed 300-pixel poster column that spans
            // all three rows. The third row takes the remaining height, so the description box and
            // poster preview stretch together.
            var sectionEditHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ColumnCount = 3,
                RowCount = 3,
                Padding = new Padding(0),
                RightToLeft = RightToLeft.No
            };
            sectionEditHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            sectionEditHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sectionEditHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            sectionEditHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            sectionEditHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            sectionEditHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var titleLabel = new Label
            {
                Text = "Title",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 0)
            };
            var subtitleLabel = new Label
            {
                Text = "Subtitle",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 0)
            };
            var descriptionLabel = new Label
            {
                Text = "Description",
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Margin = new Padding(0, 8, 8, 0)
            };

            _secTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _secTitle.Margin = new Padding(0, 3, 0, 3);
            _secSubtitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _secSubtitle.Margin = new Padding(0, 3, 0, 3);
            _secDesc.Dock = DockStyle.Fill;
            _secDesc.Margin = new Padding(0, 3, 0, 0);

            // The read-only path box stretches while the Browse and Clear buttons size to their
            // text.
            var posterPathRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 8),
                Padding = Padding.Empty,
                Height = 40
            };
            posterPathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            posterPathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            posterPathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _secPosterImagePath.Dock = DockStyle.Fill;
            _btnSecPosterBrowse.AutoSize = true;
            _btnSecPosterClear.AutoSize = true;
            posterPathRow.Controls.Add(_secPosterImagePath, 0, 0);
            posterPathRow.Controls.Add(_btnSecPosterBrowse, 1, 0);
            posterPathRow.Controls.Add(_btnSecPosterClear, 2, 0);

            var posterColumn = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(12, 0, 0, 0),
                Padding = Padding.Empty
            };
            var posterLabel = new Label { Text = "Poster image", Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.BottomLeft };
            _secPosterPreview.Dock = DockStyle.Fill;
            // The preview is added first so it fills what remains after the caption and path row
            // dock to the top.
            posterColumn.Controls.Add(_secPosterPreview);
            posterColumn.Controls.Add(posterPathRow);
            posterColumn.Controls.Add(posterLabel);

            sectionEditHost.Controls.Add(titleLabel, 0, 0);
            sectionEditHost.Controls.Add(_secTitle, 1, 0);
            sectionEditHost.Controls.Add(subtitleLabel, 0, 1);
            sectionEditHost.Controls.Add(_secSubtitle, 1, 1);
            sectionEditHost.Controls.Add(descriptionLabel, 0, 2);
            sectionEditHost.Controls.Add(_secDesc, 1, 2);
            sectionEditHost.Controls.Add(posterColumn, 2, 0);
            sectionEditHost.SetRowSpan(posterColumn, 3);

            sectionEditLayout.Controls.Add(sectionsListHost, 0, 0);
            sectionEditLayout.Controls.Add(sectionEditHost, 1, 0);
            sectionsPanel.Controls.Add(sectionEditLayout);
            sectionsPanel.Controls.Add(btnBar);
            sectionsPanel.Controls.Add(sectionsHeader);

            // Auto-sized host, so its height follows the card grid. UpdateSectionScrollRange later
            // turns that height into the editor's scroll range.
            var sectionCardHost = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 4, 12, 12)
            };

            var sizeBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                RightToLeft = RightToLeft.No,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 0, 6)
            };
            sizeBar.Controls.Add(new Label { Text = "Card width", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            sizeBar.Controls.Add(_nudCardWidth);
            sizeBar.Controls.Add(new Label { Text = "Card height", AutoSize = true, Margin = new Padding(18, 8, 6, 0) });
            sizeBar.Controls.Add(_nudCardHeight);
            sizeBar.Controls.Add(_btnPrintCards);

            // Docked bottom-up as above: the header at the top, the size bar under it, then the
            // card grid.
            sectionCardHost.Controls.Add(_cardsPanel);
            sectionCardHost.Controls.Add(sizeBar);
            sectionCardHost.Controls.Add(_lblCardsHeader);

            _editor.Controls.Add(sectionCardHost);
            _editor.Controls.Add(sectionsPanel);
            _editor.Controls.Add(layout);
        }

        private void WireUp()
        {
            // Each item's Tag is set to its caption. Dispatch below still reads Text, not Tag.
            foreach (ToolStripItem item in _leftToolbar.Items)
                item.Tag = item.Text;

            foreach (ToolStripItem item in _topToolbar.Items)
                item.Tag = item.Text;

            // Both toolbars pass the clicked caption to a string switch, so the captions act as
            // command names.
            _leftToolbar.ItemClicked += (_, e) => OnLeftToolbarClick(e.ClickedItem.Text);
            _topToolbar.ItemClicked += (_, e) => OnTopToolbarClick(e.ClickedItem.Text);

            // DisplayMember names the properties shown for the bound exhibition and section
            // objects.
            _list.DisplayMember = nameof(ExhibitionDefinition.Name);
            _sections.DisplayMember = nameof(ExhibitionSection.Title);

            // Text fields are set left-to-right and left-aligned whatever the form's culture.
            foreach (var textBox in new[] { _txtName, _txtLocation, _txtCurator, _txtNotes, _secTitle, _secSubtitle, _secDesc, _secPosterImagePath })
            {
                textBox.RightToLeft = RightToLeft.No;
            }

            foreach (var textBox in new[] { _txtName, _txtLocation, _txtCurator, _txtNotes, _secTitle, _secSubtitle, _secDesc, _secPosterImagePath })
            {
                textBox.TextAlign = HorizontalAlignment.Left;
            }

            // SplitLayout needs a real client width. It runs once when the form is shown, then on
            // every resize after the window handle exists.
            Shown += (_, _) => SplitLayout();
            _split.SizeChanged += (_, _) =>
            {
                if (IsHandleCreated) SplitLayout();
            };

            _list.SelectedIndexChanged += (_, _) => OnSelect();

            // The name is committed on every keystroke, unlike the other fields, because the card
            // lookup matches specimens by the exhibition's Name read from the bound object.
            // OnFieldChanged then repaints the list row so the new name shows.
            _txtName.TextChanged += (_, _) =>
            {
                if (_suppress) return;
                CommitAllEdits();
                OnFieldChanged();
                RefreshCurrentExhibitSpecimens();
            };
            // These fields only mark the form dirty. Their values reach the object through
            // CommitAllEdits on save, on opening the workspace, or when another exhibition is
            // selected.
            _txtLocation.TextChanged += (_, _) => OnFieldChanged();
            _txtCurator.TextChanged += (_, _) => OnFieldChanged();
            _cmbStatus.SelectedIndexChanged += (_, _) => OnFieldChanged();
            _dtStart.ValueChanged += (_, _) => OnFieldChanged();
            _dtEnd.ValueChanged += (_, _) => OnFieldChanged();
            _txtNotes.TextChanged += (_, _) => OnFieldChanged();

            _sections.SelectedIndexChanged += (_, _) => OnSectionSelect();

            // Section fields are written into SelectedSection on each keystroke.
            // CommitSectionEdits returns while _suppress is set, so loading a section does not
            // write back.
            _secTitle.TextChanged += (_, _) => { CommitSectionEdits(); OnFieldChanged(); };
            _secSubtitle.TextChanged += (_, _) => { CommitSectionEdits(); OnFieldChanged(); };
            _secDesc.TextChanged += (_, _) => { CommitSectionEdits(); OnFieldChanged(); };
            // Rebinding the section list, which shows an edited title, happens only when focus
            // leaves the field, so typing does not rebind the list on each keystroke.
            _secTitle.Leave += (_, _) => { RefreshSections(); RefreshCurrentExhibitSpecimens(); };
            _secSubtitle.Leave += (_, _) => RefreshCurrentExhibitSpecimens();

            _btnSecAdd.Click += (_, _) => AddSection();
            _btnSecRemove.Click += (_, _) => RemoveSection();
            _btnSecUp.Click += (_, _) => MoveSection(-1);
            _btnSecDown.Click += (_, _) => MoveSection(1);
            _btnSecPosters.Click += (_, _) => PrintPosters();
            _btnSecPosterBrowse.Click += (_, _) => BrowseSectionPosterImage();
            _btnSecPosterClear.Click += (_, _) => ClearSectionPosterImage();

            // Clearing _lastRenderedColumns makes the render run even though the column count may
            // be unchanged.
            _nudCardWidth.ValueChanged += (_, _) => {
                _lastRenderedColumns = -1;
                RenderCurrentSpecimenCards(false);
            };
            _nudCardHeight.ValueChanged += (_, _) => {
                _lastRenderedColumns = -1;
                RenderCurrentSpecimenCards(false);
            };
            _btnPrintCards.Click += (_, _) => PrintSpecimenCards();

            // One-shot tick: the timer stops itself, redraws only if columns or card size changed,
            // then updates the scroll range.
            _cardResizeTimer.Tick += (_, _) =>
            {
                _cardResizeTimer.Stop();
                RenderCurrentSpecimenCards(true);
                UpdateSectionScrollRange();
            };

            // Stop then Start restarts the countdown, so continuous resizing delays the rebuild
            // until it pauses.
            _editor.Resize += (_, _) =>
            {
                _cardResizeTimer.Stop();
                _cardResizeTimer.Start();
            };

            // Read-only mode clears the flag and closes without asking. Otherwise a dirty form
            // prompts: Cancel keeps it open, Yes saves first, and No closes without saving.
            FormClosing += (_, e) =>
            {
                if (_isReadOnlyPreview)
                {
                    _dirty = false;
                    return;
                }

                if (!_dirty) return;

                var res = MessageBox.Show(
                    this,
                    "You have unsaved changes. Save now?",
                    "Exhibition Manager",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);

                if (res == DialogResult.Cancel) e.Cancel = true;
                else if (res == DialogResult.Yes) Save();
            };

            // Stops pending work tied to this form: the resize timer, any thumbnail loads, and the
            // poster preview image it owns.
            FormClosed += (_, _) =>
            {
                _cardResizeTimer.Stop();
                _thumbnailLoadCancellation.Cancel();
                ClearSectionPosterPreview();
            };
        }

        private void OnLeftToolbarClick(string text)
        {
            // Read-only mode ignores every left-toolbar action.
            if (_isReadOnlyPreview)
            {
                return;
            }

            switch (text)
            {
                case "New": AddExhibition(); break;
                case "Duplicate": DuplicateExhibition(); break;
                case "Delete": DeleteExhibition(); break;
                case "Up": MoveExhibition(-1); break;
                case "Down": MoveExhibition(1); break;
            }
        }

        private void OnTopToolbarClick(string text)
        {
            // Read-only mode lets only Reload through; the caption comparison ignores case.
            if (_isReadOnlyPreview && !string.Equals(text, "Reload", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            switch (text)
            {
                case "Reload": Reload(); break;
                case "Save": Save(); break;
                case "Workspace...": OpenVisualWorkspace(); break;
            }
        }

        /// <summary>
        /// Opens the workspace dialog for the selected exhibition and, if the dialog reports
        /// changes, marks the form dirty and redraws the sections and cards.
        /// </summary>
        private void OpenVisualWorkspace()
        {
            if (_isReadOnlyPreview)
            {
                MessageBox.Show(this,
                    "The visual Exhibition Workspace is disabled in Pro Preview because it can change exhibition placement and assignments.",
                    "Exhibition Manager — Pro Preview",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Both editors are committed first so the workspace receives the exhibition object
            // with the field values currently on screen.
            CommitAllEdits();
            CommitSectionEdits();
            var ex = Selected;
            if (ex == null)
            {
                MessageBox.Show(this, "Select an exhibition first.", "Exhibition Workspace",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The provider is called again here rather than reading the entries cache, so the
            // dialog gets the provider's current list.
            using var form = new ExhibitionWorkspaceForm(
                ex,
                _getSpecimenEntries?.Invoke() ?? Array.Empty<RecordEntry>(),
                _path,
                _openRecord,
                _collectionName,
                _collectionCode,
                _institution);
            form.ShowDialog(this);

            // The workspace may change ex.Status. The combo box is re-synced with _suppress set,
            // so the next CommitEditorToExhibition does not overwrite the new status with the old
            // selection.
            if (form.HasChanges)
            {
                _dirty = true;
                _suppress = true;
                try
                {
                    int statusIndex = _cmbStatus.FindStringExact(ex.Status ?? "Draft");
                    _cmbStatus.SelectedIndex = statusIndex >= 0 ? statusIndex : 0;
                }
                finally
                {
                    _suppress = false;
                }
                UpdateTitle();
                RefreshSections();
                RefreshCurrentExhibitSpecimens();
            }
        }

        /// <summary>
        /// Reads the file and resets every piece of editor state to match it. Cards show a
        /// placeholder until a caller awaits the cache build and refreshes them.
        /// </summary>
        private void LoadData()
        {
            _data = ExhibitionsStore.Load(_path);
            // An empty file gets one default exhibition, which keeps the invariant that
            // DeleteExhibition enforces: at least one exhibition always exists after loading.
            if (_data.Exhibitions.Count == 0)
            {
                _data.Exhibitions.Add(new ExhibitionDefinition { Name = "Main Exhibition" });
            }

            // Cached lookups belong to the previous load and are dropped. The next refresh
            // rebuilds them in the background.
            InvalidateSpecimenCardCache();
            // Cleared so LoadExhibitionToEditor does not commit the current controls into an
            // exhibition from the discarded data.
            _editingExhibition = null;
            _dirty = false;
            RefreshExhibitions();

            _suppress = true;
            // The first item is selected with _suppress set so OnSelect does not fire. The editor
            // is then loaded explicitly without triggering a card refresh, which would start a
            // cache build before the form is shown.
            try { _list.SelectedIndex = 0; } finally { _suppress = false; }
            LoadExhibitionToEditor(raiseEvents: false);

            ResetCardsPanel();
            UpdateTitle();
            UpdateSectionScrollRange();
        }

        /// <summary>
        /// Async void because the toolbar calls it without awaiting. Answering anything but Yes to
        /// the discard prompt leaves the data untouched.
        /// </summary>
        private async void Reload()
        {
            if (_dirty)
            {
                var res = MessageBox.Show(this, "Discard unsaved changes and reload?", "Reload",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res != DialogResult.Yes) return;
            }

            LoadData();
            // The caches were cleared by LoadData, so they are rebuilt before the cards are
            // redrawn. The disposed check covers closing during the wait.
            await EnsureSpecimenCachesAsync();
            if (!IsDisposed)
            {
                RefreshCurrentExhibitSpecimens();
            }
        }

        private void Save()
        {
            // In read-only mode nothing is written and a message explains why.
            if (_isReadOnlyPreview)
            {
                MessageBox.Show(this, "Save is disabled in Pro Preview. Your exhibition file has not been changed.",
                    "Exhibition Manager — Pro Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Both editors are committed so text still in the fields is part of what
            // ExhibitionsStore.Save writes.
            CommitAllEdits();
            CommitSectionEdits();
            ExhibitionsStore.Save(_data, _path);
            _dirty = false;
            UpdateTitle();
            RefreshCurrentExhibitSpecimens();
            UpdateSectionScrollRange();
        }

        /// <summary>
        /// Disables every editing path while keeping selection and browsing working. Reload stays
        /// enabled on the top toolbar, and the text boxes become read-only rather than disabled, so
        /// their text can still be selected.
        /// </summary>
        private void ApplyReadOnlyPreview()
        {
            Text = "Exhibition Manager — Pro Preview (read-only)";
            foreach (var button in _leftToolbar.Items.OfType<ToolStripButton>())
            {
                button.Enabled = false;
            }

            foreach (var button in _topToolbar.Items.OfType<ToolStripButton>())
            {
                button.Enabled = string.Equals(button.Text, "Reload", StringComparison.OrdinalIgnoreCase);
            }

            foreach (var control in new Control[] { _txtName, _txtLocation, _txtCurator, _txtNotes, _secTitle, _secSubtitle, _secDesc, _secPosterImagePath })
            {
                if (control is TextBox textBox)
                {
                    textBox.ReadOnly = true;
                }
            }

            _cmbStatus.Enabled = false;
            _dtStart.Enabled = false;
            _dtEnd.Enabled = false;
            foreach (var button in new Button[] { _btnSecAdd, _btnSecRemove, _btnSecUp, _btnSecDown, _btnSecPosters, _btnSecPosterBrowse, _btnSecPosterClear, _btnPrintCards })
            {
                button.Enabled = false;
            }

            _nudCardWidth.Enabled = false;
            _nudCardHeight.Enabled = false;
            _dirty = false;
        }

        /// <summary>
        /// The title shows an asterisk while changes are unsaved. In read-only mode it always shows
        /// the preview caption instead.
        /// </summary>
        private void UpdateTitle()
        {
            if (_isReadOnlyPreview)
            {
                Text = "Exhibition Manager — Pro Preview (read-only)";
                return;
            }

            Text = _dirty ? "Exhibition Manager *" : "Exhibition Manager";
        }

        /// <summary>
        /// Clearing DataSource before reassigning makes the ListBox re-read the list after adds,
        /// removals and moves. _suppress keeps the selection changes during rebinding from loading
        /// the editor.
        /// </summary>
        private void RefreshExhibitions()
        {
            _suppress = true;
            try
            {
                _list.DataSource = null;
                _list.DataSource = _data.Exhibitions;
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// Null when nothing is selected. The exhibition list binds only ExhibitionDefinition
        /// objects.
        /// </summary>
        private ExhibitionDefinition? Selected => _list.SelectedItem as ExhibitionDefinition;

        private ExhibitionSection? SelectedSection => _sections.SelectedItem as ExhibitionSection;

        /// <summary>
        /// Repaints the visible rows so a renamed exhibition shows its new Name without rebinding
        /// and losing the selection.
        /// </summary>
        private void RefreshListRow()
        {
            _list.Invalidate();
            _list.Update();
        }

        /// <summary>
        /// Fills the editor from the selected exhibition. It first commits the controls into the
        /// exhibition they were showing, so switching selection never loses typed values. Cards are
        /// refreshed at the end unless raiseEvents is false.
        /// </summary>
        private void LoadExhibitionToEditor(bool raiseEvents = true)
        {
            var ex = Selected;

            // The section list is still bound to the previous exhibition at this point, so
            // CommitSectionEdits writes into that exhibition's selected section.
            if (_editingExhibition != null && !ReferenceEquals(_editingExhibition, ex))
            {
                // Commit the previous exhibition before the controls are
                // repopulated for the newly selected one.
                CommitEditorToExhibition(_editingExhibition);
                CommitSectionEdits();
            }

            _editingExhibition = ex;

            _suppress = true;
            try
            {
                // With no selection, every field is blanked and the section list is unbound.
                if (ex == null)
                {
                    _txtName.Text = "";
                    _txtLocation.Text = "";
                    _txtCurator.Text = "";
                    _cmbStatus.SelectedItem = "Draft";
                    _dtStart.Checked = false;
                    _dtEnd.Checked = false;
                    _txtNotes.Text = "";

                    _sections.DataSource = null;
                    ClearSectionEditor();
                    return;
                }

                _txtName.Text = ex.Name ?? "";
                _txtLocation.Text = ex.Location ?? "";
                _txtCurator.Text = ex.Curator ?? "";

                // A blank status shows as Draft. An unknown value also falls back to index 0,
                // which is Draft.
                var status = string.IsNullOrWhiteSpace(ex.Status) ? "Draft" : ex.Status.Trim();
                int statusIndex = _cmbStatus.FindStringExact(status);
                _cmbStatus.SelectedIndex = statusIndex >= 0 ? statusIndex : 0;

                if (ex.StartDate.HasValue)
                {
                    // The value is set before Checked so the picker holds the stored date when its
                    // box is ticked.
                    _dtStart.Value = ex.StartDate.Value;
                    _dtStart.Checked = true;
                }
                else
                {
                    _dtStart.Checked = false;
                }

                if (ex.EndDate.HasValue)
                {
                    _dtEnd.Value = ex.EndDate.Value;
                    _dtEnd.Checked = true;
                }
                else
                {
                    _dtEnd.Checked = false;
                }

                _txtNotes.Text = ex.Notes ?? "";

                // Rebinding to this exhibition's Sections. The first section is selected while
                // still suppressed, so no section handlers run yet.
                _sections.DataSource = null;
                _sections.DataSource = ex.Sections;
                _sections.DisplayMember = nameof(ExhibitionSection.Title);

                if (ex.Sections.Count > 0) _sections.SelectedIndex = 0;
                else ClearSectionEditor();
            }
            finally
            {
                _suppress = false;
            }

            // Runs after _suppress is cleared. LoadSectionToEditor sets its own suppression while
            // filling the section fields and poster preview.
            LoadSectionToEditor();
            if (raiseEvents) RefreshCurrentExhibitSpecimens();
        }

        /// <summary>
        /// Commits to the exhibition the controls were loaded from, falling back to the current
        /// selection. It does nothing while controls are being filled.
        /// </summary>
        private void CommitAllEdits()
        {
            if (_suppress) return;

            // Store edits in the exhibition that was being edited.
            CommitEditorToExhibition(_editingExhibition ?? Selected);
        }

        /// <summary>
        /// Copies every exhibition field from the controls. The name is trimmed but kept even when
        /// empty, optional text becomes null when blank, and an unchecked date becomes null.
        /// </summary>
        private void CommitEditorToExhibition(ExhibitionDefinition? ex)
        {
            if (ex == null) return;

            ex.Name = _txtName.Text.Trim();
            ex.Location = NullIfBlank(_txtLocation.Text);
            ex.Curator = NullIfBlank(_txtCurator.Text);
            ex.Status = _cmbStatus.SelectedItem?.ToString() ?? "Draft";
            ex.StartDate = _dtStart.Checked ? _dtStart.Value.Date : null;
            ex.EndDate = _dtEnd.Checked ? _dtEnd.Value.Date : null;
            ex.Notes = NullIfBlank(_txtNotes.Text);
        }

        /// <summary>
        /// Trims and turns empty or whitespace text into null, for example "  Hall B " becomes
        /// "Hall B" and "   " becomes null.
        /// </summary>
        private static string? NullIfBlank(string s)
        {
            s = s?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Appends a new exhibition and selects it. Setting SelectedItem raises the selection
        /// event, so OnSelect commits the previous exhibition and loads the new one.
        /// </summary>
        private void AddExhibition()
        {
            var ex = new ExhibitionDefinition { Name = "New Exhibition" };
            _data.Exhibitions.Add(ex);
            _dirty = true;
            RefreshExhibitions();
            _list.SelectedItem = ex;
            UpdateTitle();
        }

        /// <summary>
        /// The copy gets " (Copy)" appended to its name and deep copies of every section through
        /// CloneSection, so editing one exhibition's sections or assignments never changes the
        /// other.
        /// </summary>
        private void DuplicateExhibition()
        {
            var ex = Selected;
            if (ex == null) return;

            var copy = new ExhibitionDefinition
            {
                Name = ex.Name + " (Copy)",
                Location = ex.Location,
                Curator = ex.Curator,
                StartDate = ex.StartDate,
                EndDate = ex.EndDate,
                Status = ex.Status,
                Notes = ex.Notes,
                Sections = ex.Sections.Select(CloneSection).ToList()
            };

            _data.Exhibitions.Add(copy);
            _dirty = true;
            RefreshExhibitions();
            _list.SelectedItem = copy;
            UpdateTitle();
        }

        private void DeleteExhibition()
        {
            var ex = Selected;
            if (ex == null) return;

            // At least one exhibition must remain, matching the default LoadData adds to an empty
            // file.
            if (_data.Exhibitions.Count == 1)
            {
                MessageBox.Show(this, "You must keep at least one exhibition.", "Delete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var res = MessageBox.Show(this, $"Delete '{ex.Name}' ?", "Delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (res != DialogResult.Yes) return;

            int idx = _list.SelectedIndex;
            _data.Exhibitions.Remove(ex);
            _dirty = true;
            RefreshExhibitions();

            // Keeps the same position where possible: deleting index 2 of three items leaves two,
            // so Min(2, 1) selects index 1.
            _list.SelectedIndex = Math.Max(0, Math.Min(idx, _data.Exhibitions.Count - 1));
            // If changing the index did not load the new selection, for example when the index
            // stayed the same, the editor still points at the removed exhibition and is reloaded
            // here.
            if (!ReferenceEquals(_editingExhibition, Selected)) LoadExhibitionToEditor();
            UpdateTitle();
        }

        private void MoveExhibition(int delta)
        {
            // Moves by removing and reinserting. With [A, B, C], C selected at 2 and delta -1, the
            // list becomes [A, C, B] and index 1 is selected. Moves past either end are ignored.
            int oldIndex = _list.SelectedIndex;
            if (oldIndex < 0) return;

            int newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= _data.Exhibitions.Count) return;

            var item = _data.Exhibitions[oldIndex];
            _data.Exhibitions.RemoveAt(oldIndex);
            _data.Exhibitions.Insert(newIndex, item);

            _dirty = true;
            RefreshExhibitions();
            _list.SelectedIndex = newIndex;
            UpdateTitle();
        }

        // Sections
        private void AddSection()
        {
            // Appends an exhibit titled "New Exhibit" to the selected exhibition and selects it,
            // which raises OnSectionSelect to load it and refresh the cards.
            var ex = Selected;
            if (ex == null) return;

            var s = new ExhibitionSection { Title = "New Exhibit" };
            ex.Sections.Add(s);
            _dirty = true;
            RefreshSections(ex);
            _sections.SelectedItem = s;
            UpdateTitle();
        }

        private void RemoveSection()
        {
            var ex = Selected;
            // Removes the selected exhibit after confirmation and keeps the selection near the
            // same position.
            var s = SelectedSection;
            if (ex == null || s == null) return;

            var res = MessageBox.Show(this, $"Remove Exhibit '{s!.Title}' ?", "Remove Exhibit",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res != DialogResult.Yes) return;

            int idx = _sections.SelectedIndex;
            ex.Sections.Remove(s);
            _dirty = true;
            RefreshSections(ex);

            if (ex.Sections.Count > 0)
            {
                // Same clamping as for exhibitions. OnSectionSelect is called explicitly because
                // the rebinding ran with events suppressed and the index may not change.
                _sections.SelectedIndex = Math.Max(0, Math.Min(idx, ex.Sections.Count - 1));
                OnSectionSelect();
            }
            else
                ClearSectionEditor();

            UpdateTitle();
        }

        private void MoveSection(int delta)
        {
            // Swaps an exhibit one position up or down by remove and insert. Moves past either end
            // are ignored.
            var ex = Selected;
            int oldIndex = _sections.SelectedIndex;
            if (ex == null || oldIndex < 0) return;

            int newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= ex.Sections.Count) return;

            var s = ex.Sections[oldIndex];
            ex.Sections.RemoveAt(oldIndex);
            ex.Sections.Insert(newIndex, s);

            _dirty = true;
            RefreshSections(ex);
            _sections.SelectedIndex = newIndex;
            UpdateTitle();
        }

        /// <summary>
        /// Rebinds the section list to the given exhibition with events suppressed. The selection
        /// is left for the caller to set.
        /// </summary>
        private void RefreshSections(ExhibitionDefinition ex)
        {
            _suppress = true;
            try
            {
                _sections.DataSource = null;
                _sections.DataSource = ex.Sections;
                _sections.DisplayMember = nameof(ExhibitionSection.Title);
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// Rebinds the section list for the current exhibition and restores the selection, first by
        /// object reference and otherwise by the old index when it is still in range. Used after a
        /// title edit so the list shows the new text.
        /// </summary>
        private void RefreshSections()
        {
            var ex = Selected;
            if (ex is null)
            {
                return;
            }

            var selected = SelectedSection;
            int selectedIndex = _sections.SelectedIndex;

            _suppress = true;
            try
            {
                _sections.DataSource = null;
                _sections.DataSource = ex.Sections;
                _sections.DisplayMember = nameof(ExhibitionSection.Title);

                if (selected is not null)
                {
                    int restoredIndex = ex.Sections.IndexOf(selected);
                    if (restoredIndex >= 0)
                    {
                        _sections.SelectedIndex = restoredIndex;
                    }
                    else if (selectedIndex >= 0 && selectedIndex < _sections.Items.Count)
                    {
                        _sections.SelectedIndex = selectedIndex;
                    }
                }
                else if (selectedIndex >= 0 && selectedIndex < _sections.Items.Count)
                {
                    _sections.SelectedIndex = selectedIndex;
                }
            }
            finally
            {
                _suppress = false;
            }
        }

        /// <summary>
        /// Ignored while controls are being filled. Otherwise it loads the section fields and
        /// redraws cards for the new exhibit scope.
        /// </summary>
        private void OnSectionSelect()
        {
            if (_suppress) return;
            LoadSectionToEditor();
            RefreshCurrentExhibitSpecimens();
        }

        private void LoadSectionToEditor()
        {
            // With nothing selected the section fields and the poster preview are cleared.
            var s = SelectedSection;

            _suppress = true;
            try
            {
                if (s == null)
                {
                    ClearSectionEditor();
                    return;
                }

                _secTitle.Text = s.Title ?? "";
                _secSubtitle.Text = s.Subtitle ?? "";
                _secDesc.Text = s.Description ?? "";
                _secPosterImagePath.Text = s.PosterImagePath ?? "";
                UpdateSectionPosterPreview(s.PosterImagePath);
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// Writes the section fields into SelectedSection. The title is stored exactly as typed,
        /// untrimmed and possibly empty, while the other fields become null when blank.
        /// </summary>
        private void CommitSectionEdits()
        {
            if (_suppress) return;

            var s = SelectedSection;
            if (s == null) return;
            s.Title = _secTitle.Text;
            s.Subtitle = NullIfBlank(_secSubtitle.Text);
            s.Description = NullIfBlank(_secDesc.Text);
            s.PosterImagePath = NullIfBlank(_secPosterImagePath.Text);
        }

        /// <summary>
        /// Blanks the section fields and disposes the preview image. Callers that must not mark the
        /// form dirty call it with _suppress set.
        /// </summary>
        private void ClearSectionEditor()
        {
            _secTitle.Text = "";
            _secSubtitle.Text = "";
            _secDesc.Text = "";
            _secPosterImagePath.Text = "";
            ClearSectionPosterPreview();
        }

        /// <summary>
        /// Needs an exhibit to attach the image to. The chosen file is converted to storage form,
        /// committed into the section, previewed and marked dirty.
        /// </summary>
        private void BrowseSectionPosterImage()
        {
            if (SelectedSection == null)
            {
                MessageBox.Show(this, "Select a Exhibit first.", "Poster image",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new OpenFileDialog
            {
                Title = "Select poster image",
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            // The dialog starts in the collection images folder when that folder exists.
            string initialFolder = CollectionDataPathProvider.ImagesFolder;
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            {
                dlg.InitialDirectory = initialFolder;
            }

            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The stored value comes from NormalizeForStorage rather than the raw dialog path.
            // Previews turn it back into a file path through ResolveCardImagePath.
            string chosenPath = CollectionDataPathProvider.NormalizeForStorage(dlg.FileName);
            _secPosterImagePath.Text = chosenPath;
            CommitSectionEdits();
            UpdateSectionPosterPreview(chosenPath);

            _dirty = true;
            UpdateTitle();
        }

        /// <summary>
        /// Clears the stored path and the preview for the selected exhibit and marks the form
        /// dirty. It does nothing when no exhibit is selected.
        /// </summary>
        private void ClearSectionPosterImage()
        {
            if (SelectedSection == null)
            {
                return;
            }

            _secPosterImagePath.Text = "";
            CommitSectionEdits();
            ClearSectionPosterPreview();

            _dirty = true;
            UpdateTitle();
        }

        /// <summary>
        /// The old image is disposed before loading. A path that cannot be resolved to an existing
        /// image leaves the preview empty.
        /// </summary>
        private void UpdateSectionPosterPreview(string? storedPath)
        {
            ClearSectionPosterPreview();

            string? absolute = ResolveCardImagePath(_path, storedPath);
            if (string.IsNullOrWhiteSpace(absolute) || !File.Exists(absolute)) return;

            _secPosterPreview.Image = LoadPreviewImage(absolute);
        }

        /// <summary>
        /// The image is detached from the PictureBox before it is disposed, so the control never
        /// paints a disposed image.
        /// </summary>
        private void ClearSectionPosterPreview()
        {
            var old = _secPosterPreview.Image;
            if (old != null)
            {
                _secPosterPreview.Image = null;
                old.Dispose();
            }
        }

        /// <summary>
        /// Drops every cached lookup and the task reference. _lastRenderedColumns is reset so the
        /// next render is not skipped as unchanged.
        /// </summary>
        private void InvalidateSpecimenCardCache()
        {
            _specimenEntriesCache = null;
            _specimenEntryLookupCache = null;
            _legacyCardsByExhibitionCache = null;
            _specimenCacheBuildTask = null;
            _cardRefreshWaitingForCaches = false;
            _lastRenderedColumns = -1;
        }

        /// <summary>
        /// Calls the provider at most once per load. An empty result is cached like any other.
        /// </summary>
        private IReadOnlyList<RecordEntry> GetSpecimenEntries()
        {
            return _specimenEntriesCache ??= _getSpecimenEntries?.Invoke() ?? Array.Empty<RecordEntry>();
        }

        /// <summary>
        /// Returns at once when both dictionaries exist and reuses a build that is still running.
        /// Otherwise it starts a new build. The entries are fetched here on the calling thread and
        /// only the grouping runs on the thread pool.
        /// </summary>
        private Task EnsureSpecimenCachesAsync()
        {
            if (_specimenEntryLookupCache is not null && _legacyCardsByExhibitionCache is not null)
            {
                return Task.CompletedTask;
            }

            if (_specimenCacheBuildTask is not null && !_specimenCacheBuildTask.IsCompleted)
            {
                return _specimenCacheBuildTask;
            }

            var entries = GetSpecimenEntries();
            _specimenCacheBuildTask = BuildSpecimenCachesAsync(entries);
            return _specimenCacheBuildTask;
        }

        /// <summary>
        /// Builds both dictionaries on a pool thread. Entries without a Record are skipped, and for
        /// records sharing one full path the first entry wins. Results are stored back on the
        /// calling context only if the form is still open.
        /// </summary>
        private async Task BuildSpecimenCachesAsync(IReadOnlyList<RecordEntry> entries)
        {
            try
            {
                var caches = await Task.Run(() =>
                {
                    var lookup = entries
                        .Where(static entry => entry?.Record is not null)
                        .GroupBy(entry => NormalizePath(entry.FilePath), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                    var cards = entries
                        .Where(static entry => entry?.Record is not null)
                        .SelectMany(entry => LegacyPublicExhibitionSpecimens(entry))
                        .GroupBy(card => NormalizeText(card.ExhibitionTitle), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(
                            group => group.Key,
                            group => group.OrderBy(card => card.SortText, StringComparer.OrdinalIgnoreCase).ToList(),
                            StringComparer.OrdinalIgnoreCase);

                    return (Lookup: lookup, Cards: cards);
                });

                if (!IsDisposed)
                {
                    _specimenEntryLookupCache = caches.Lookup;
                    _legacyCardsByExhibitionCache = caches.Cards;
                }
            }
            catch (ObjectDisposedException)
            {
                // Form closed while the background cache was being built.
            }
        }

        /// <summary>
        /// At most one such wait runs at a time. The flag is cleared in finally, so a failed build
        /// does not block later refreshes.
        /// </summary>
        private async Task RefreshCardsWhenCachesReadyAsync()
        {
            if (_cardRefreshWaitingForCaches)
            {
                return;
            }

            _cardRefreshWaitingForCaches = true;
            try
            {
                await EnsureSpecimenCachesAsync();
                if (!IsDisposed)
                {
                    RefreshCurrentExhibitSpecimens();
                }
            }
            finally
            {
                _cardRefreshWaitingForCaches = false;
            }
        }

        /// <summary>
        /// Synchronous fallback with the same rules as the background build. It runs on the calling
        /// thread when the cache is still empty, for example when printing before the build has
        /// finished.
        /// </summary>
        private Dictionary<string, RecordEntry> LoadSpecimenEntryLookup()
        {
            return _specimenEntryLookupCache ??= GetSpecimenEntries()
                .Where(static entry => entry?.Record is not null)
                .GroupBy(static entry => NormalizePath(entry.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Synchronous fallback for the label-based cards, keyed by trimmed exhibition title,
        /// case-insensitive, with each list sorted by SortText.
        /// </summary>
        private Dictionary<string, List<CardItem>> LoadLegacyCardsByExhibitionCache()
        {
            return _legacyCardsByExhibitionCache ??= GetSpecimenEntries()
                .Where(static entry => entry?.Record is not null)
                .SelectMany(LegacyPublicExhibitionSpecimens)
                .GroupBy(card => NormalizeText(card.ExhibitionTitle), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(card => card.SortText, StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces the grid with a single loading message. Thumbnails are disposed before the
        /// controls, since disposing a PictureBox does not dispose its Image.
        /// </summary>
        private void ResetCardsPanel()
        {
            DisposePreviewImages(_cardsPanel);
            _cardsPanel.SuspendLayout();
            try
            {
                ClearCardsPanelControls();
                _cardsPanel.ColumnStyles.Clear();
                _cardsPanel.RowStyles.Clear();
                _cardsPanel.ColumnCount = 1;
                _cardsPanel.RowCount = 1;
                _lblCardsHeader.Text = "Associated specimens";
                _cardsPanel.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 6, 0, 0),
                    Text = "Loading associated specimens..."
                }, 0, 0);
            }
            finally
            {
                _cardsPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// The fonts are collected before the controls are removed. A child's Font only differs
        /// from its parent's object when it was assigned its own font, and those fonts are disposed
        /// after their controls.
        /// </summary>
        private void ClearCardsPanelControls()
        {
            var oldControls = _cardsPanel.Controls.Cast<Control>().ToList();
            var ownFonts = new List<Font>();
            CollectOwnFonts(_cardsPanel, ownFonts);
            _cardsPanel.Controls.Clear();
            foreach (var control in oldControls) control.Dispose();
            foreach (var font in ownFonts) font.Dispose();
        }

        /// <summary>
        /// Walks the whole tree. A child with no font of its own returns the parent's font object,
        /// so reference inequality marks an explicitly assigned font.
        /// </summary>
        private static void CollectOwnFonts(Control parent, List<Font> fonts)
        {
            foreach (Control child in parent.Controls)
            {
                if (!ReferenceEquals(child.Font, parent.Font)) fonts.Add(child.Font);
                CollectOwnFonts(child, fonts);
            }
        }

        /// <summary>
        /// Rebuilds the card list for the selected exhibition and exhibit scope and redraws it.
        /// When the lookups are not ready, it shows the placeholder and lets the background wait
        /// render later.
        /// </summary>
        private void RefreshCurrentExhibitSpecimens()
        {
            if (_specimenEntryLookupCache is null || _legacyCardsByExhibitionCache is null)
            {
                // Never scan the entire archive on the WinForms UI thread just
                // because an exhibit was selected. Show immediate feedback,
                // build the two dictionaries off-thread, then render once.
                ResetCardsPanel();
                _ = RefreshCardsWhenCachesReadyAsync();
                return;
            }

            // Cleared before the null check, so with no exhibition the render shows an empty grid
            // with zero cards.
            _currentCardItems.Clear();

            var ex = Selected;
            if (ex == null)
            {
                RenderCurrentSpecimenCards(false);
                return;
            }

            // The trimmed name is the key for explicit cards and for label matching. A blank name
            // yields no cards.
            string exhibitionTitle = (ex.Name ?? string.Empty).Trim();
            var ftr = SelectedSection;

            _currentCardItems.AddRange(BuildSpecimenExhibitionCards(exhibitionTitle, ftr));
            RenderCurrentSpecimenCards(false);
        }

        /// <summary>
        /// Sets the scroll extent from the lowest docked child plus 24 pixels. The auto-sized card
        /// host grows with the grid, so this must run after each render.
        /// </summary>
        private void UpdateSectionScrollRange()
        {
            int contentBottom = 0;
            foreach (Control control in _editor.Controls)
            {
                contentBottom = Math.Max(contentBottom, control.Bottom + control.Margin.Bottom);
            }

            _editor.AutoScrollMinSize = new Size(0, contentBottom + 24);
        }

        /// <summary>
        /// Combines explicit section assignments with label-based cards for the given exhibition
        /// name. A null section means every section of the selected exhibition. Each record appears
        /// once: explicit cards are added first and win, and across sections the earlier section
        /// keeps a record. The result is sorted by SortText.
        /// </summary>
        private IReadOnlyList<CardItem> BuildSpecimenExhibitionCards(string exhibitionTitle, ExhibitionSection? section)
        {
            if (string.IsNullOrWhiteSpace(exhibitionTitle))
            {
                return Array.Empty<CardItem>();
            }

            // Fills the entries cache so the lookup calls below reuse the same list.
            GetSpecimenEntries();
            var entryLookup = LoadSpecimenEntryLookup();

            var cards = new List<CardItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A chosen exhibit limits the scope to that one section, and no exhibit means all
            // sections of the current exhibition.
            var sections = section is null
                ? Selected?.Sections ?? []
                : [section];

            foreach (var candidateSection in sections)
            {
                // A null Specimens list is replaced on the section object itself, so the model is
                // changed here as a side effect.
                candidateSection.Specimens ??= [];
                foreach (var assignment in candidateSection.Specimens)
                {
                    string resolvedPath = ResolveRecordPath(assignment.RecordPath);
                    if (string.IsNullOrWhiteSpace(resolvedPath))
                    {
                        continue;
                    }

                    string normalizedPath = NormalizePath(resolvedPath);
                    // An assignment becomes a card only when its path matches a loaded record.
                    // HashSet.Add returning false skips a record already shown.
                    if (entryLookup.TryGetValue(normalizedPath, out var entry) && seen.Add(normalizedPath))
                    {
                        cards.Add(CreateCard(entry, exhibitionTitle, candidateSection, assignment));
                    }
                }
            }

            // Label-based cards for this exhibition title, or an empty list when no record has a
            // matching label.
            var legacyCards = LoadLegacyCardsByExhibitionCache().TryGetValue(
                NormalizeText(exhibitionTitle),
                out var cachedCards)
                ? cachedCards
                : [];

            foreach (var candidateSection in sections)
            {
                var sectionKeys = GetSectionKeys(candidateSection);

                // A section with neither title nor subtitle has no keys and shows every
                // label-based card for the exhibition. Otherwise a card's SectionKey must equal
                // the title or the subtitle after trimming, ignoring case.
                var visibleLegacyCards = legacyCards
                    .Where(card => sectionKeys.Count == 0 || sectionKeys.Contains(NormalizeText(card.SectionKey)));

                // Records the user excluded from this section are resolved and normalized the same
                // way as card paths, so they compare equal.
                var excludedRecordKeys = new HashSet<string>(
                    (candidateSection.ExcludedLegacyRecordPaths ?? [])
                        .Select(ResolveRecordPath)
                        .Select(NormalizePath),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var card in visibleLegacyCards.OrderBy(card => card.SortText, StringComparer.OrdinalIgnoreCase))
                {
                    string recordKey = NormalizePath(card.Entry.FilePath);
                    if (excludedRecordKeys.Contains(recordKey))
                    {
                        continue;
                    }

                    if (seen.Add(recordKey))
                    {
                        cards.Add(card);
                    }
                }
            }

            // The final sort mixes explicit and label-based cards into one inventory order.
            return cards
                .OrderBy(card => card.SortText, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds the card for an explicit assignment, taking text from the record's properties
        /// through reflection and from the assignment itself.
        /// </summary>
        private CardItem CreateCard(
            RecordEntry entry,
            string exhibitionTitle,
            ExhibitionSection section,
            ExhibitionSpecimenAssignment assignment)
        {
            // Image fields are tried in order ExtractedFile, OriginalFile, PrimaryFile. The first
            // non-blank one is resolved relative to the record file.
            string? rawImage = GetFirstText(
                GetNestedString(entry.Record, "SourceAndAssets", "Images", "ExtractedFile"),
                GetNestedString(entry.Record, "SourceAndAssets", "Images", "OriginalFile"),
                GetNestedString(entry.Record, "SourceAndAssets", "Images", "PrimaryFile"));

            string? resolvedImage = ResolveCardImagePath(entry.FilePath, rawImage);

            // The inventory number falls back to the record file name without extension. It is
            // also the card's sort key.
            string inventory = GetFirstText(
                GetNestedString(entry.Record, "RecordIdentity", "InventoryNumber"),
                Path.GetFileNameWithoutExtension(entry.FilePath)) ?? string.Empty;

            string primaryTitle = GetFirstText(
                GetNestedString(entry.Record, "RecordIdentity", "SummaryDisplayLabelShort"),
                GetNestedString(entry.Record, "RecordIdentity", "Designation"),
                inventory) ?? inventory;

            // Joins the non-blank placement parts, so case "C3" and position "top" give "C3 ·
            // top", and only one part gives just that part.
            string placement = string.Join(" · ", new[] { assignment.DisplayCase, assignment.Position }
                .Where(static value => !string.IsNullOrWhiteSpace(value)));

            // Finds a label in the record whose title matches this exhibition and whose subtitle
            // matches this section's title or subtitle.
            var matchingLabel = entry.Record.PublicExhibit?
                .FirstOrDefault(label => label != null
                    && string.Equals(NormalizeText(label.Title), NormalizeText(exhibitionTitle), StringComparison.OrdinalIgnoreCase)
                    && GetSectionKeys(section).Contains(NormalizeText(label.Subtitle)));

            // Description priority: the assignment's note, then the matching label's text, then
            // the placement, then the designation, and finally empty.
            string description = GetFirstText(
                assignment.DisplayNote,
                matchingLabel?.Text,
                string.IsNullOrWhiteSpace(placement) ? null : placement,
                GetNestedString(entry.Record, "RecordIdentity", "Designation")) ?? string.Empty;

            return new CardItem
            {
                Entry = entry,
                ExhibitionTitle = exhibitionTitle,
                SectionKey = section.Title ?? string.Empty,
                Subtitle = primaryTitle,
                Description = description,
                ImagePath = resolvedImage,
                SortText = inventory
            };
        }

        /// <summary>
        /// Resolves a stored record path against the exhibitions file location. When resolving
        /// returns null or throws, the stored text is used as is, and blank input gives an empty
        /// string that callers skip.
        /// </summary>
        private string ResolveRecordPath(string? storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
            {
                return string.Empty;
            }

            try
            {
                return PortableFilePathService.Resolve(storedPath, _path, Array.Empty<string>()) ?? storedPath;
            }
            catch
            {
                return storedPath;
            }
        }

        /// <summary>
        /// Produces the key used for every path comparison in this form. An unparseable path falls
        /// back to its trimmed text, and blank input gives an empty string.
        /// </summary>
        private static string NormalizePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Trimmed title and subtitle of a section, compared ignoring case. A null section or blank
        /// fields give an empty set, which callers treat as no filter.
        /// </summary>
        private HashSet<string> GetSectionKeys(ExhibitionSection? section)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (section is null)
            {
                return keys;
            }

            if (!string.IsNullOrWhiteSpace(section.Title))
            {
                keys.Add(NormalizeText(section.Title));
            }

            if (!string.IsNullOrWhiteSpace(section.Subtitle))
            {
                keys.Add(NormalizeText(section.Subtitle));
            }

            return keys;
        }

        /// <summary>
        /// Lays out _currentCardItems in a grid whose column count follows the editor width. With
        /// onlyIfLayoutChanged it returns early when columns and card size are the same as last
        /// time, which lets resize ticks skip work.
        /// </summary>
        private void RenderCurrentSpecimenCards(bool onlyIfLayoutChanged = false)
        {
            const int gap = 12;

            int cardWidth = (int)_nudCardWidth.Value;
            int cardHeight = (int)_nudCardHeight.Value;
            // 64 pixels are kept for padding and scroll bar, with at least 240 left. For example,
            // an 1000-pixel editor gives 936, and cards of 220 plus the 12-pixel gap give 936 /
            // 232 = 4 columns. At least one column is used.
            int availableWidth = Math.Max(240, _editor.ClientSize.Width - 64);
            int columns = Math.Max(1, availableWidth / Math.Max(1, cardWidth + gap));

            if (onlyIfLayoutChanged &&
                columns == _lastRenderedColumns &&
                cardWidth == _lastRenderedCardWidth &&
                cardHeight == _lastRenderedCardHeight)
            {
                return;
            }

            _lastRenderedColumns = columns;
            _lastRenderedCardWidth = cardWidth;
            _lastRenderedCardHeight = cardHeight;

            DisposePreviewImages(_cardsPanel);
            _cardsPanel.SuspendLayout();

            try
            {
                ClearCardsPanelControls();
                _cardsPanel.ColumnStyles.Clear();
                _cardsPanel.RowStyles.Clear();
                _cardsPanel.ColumnCount = 1;
                _cardsPanel.RowCount = 0;

                // Header scope is "all exhibits" with no selection. Otherwise it is the exhibit's
                // title, then its subtitle, then a generic phrase when both are blank.
                string scope = SelectedSection is null
                    ? "all exhibits"
                    : GetFirstText(SelectedSection.Title, SelectedSection.Subtitle) ?? "selected exhibits";
                // Singular wording applies only for exactly one card.
                _lblCardsHeader.Text = _currentCardItems.Count == 1
                    ? "Associated specimen for " + scope + " (1)"
                    : $"Associated specimens for {scope} ({_currentCardItems.Count})";

                if (_currentCardItems.Count == 0)
                {
                    _cardsPanel.Controls.Add(new Label
                    {
                        AutoSize = true,
                        ForeColor = SystemColors.GrayText,
                        Margin = new Padding(0, 6, 0, 0),
                        Text = SelectedSection is null
                            ? "Select an Exhibit to display associated specimen cards."
                            : "No specimen card is associated to the selected Exhibit."
                    }, 0, 0);

                    return;
                }

                _cardsPanel.ColumnCount = columns;
                for (int c = 0; c < columns; c++)
                {
                    _cardsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                }

                // Rows round up: 9 cards in 4 columns need 3 rows. Card 5 (index 4) lands at row
                // 1, column 0.
                int rows = (int)Math.Ceiling(_currentCardItems.Count / (double)columns);
                _cardsPanel.RowCount = rows;
                for (int r = 0; r < rows; r++)
                {
                    _cardsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                }

                for (int i = 0; i < _currentCardItems.Count; i++)
                {
                    int row = i / columns;
                    int col = i % columns;

                    var card = BuildCardControl(
                        _currentCardItems[i],
                        cardWidth,
                        cardHeight);

                    _cardsPanel.Controls.Add(card, col, row);
                }

                _cardsPanel.PerformLayout();
            }
            finally
            {
                _cardsPanel.ResumeLayout();
            }

            // The grid height changed, so the scroll range is updated.
            UpdateSectionScrollRange();
        }

        /// <summary>
        /// Turns each exhibit label in a record into a card. A record without labels yields
        /// nothing, labels that are null or have a blank title are skipped, and the image is
        /// resolved once per record and shared by its cards.
        /// </summary>
        private IEnumerable<CardItem> LegacyPublicExhibitionSpecimens(RecordEntry entry)
        {
            if (entry.Record == null || entry.Record.PublicExhibit == null)
            {
                yield break;
            }

            string? resolvedPath = ResolveCardImagePath(
                entry.FilePath,
                GetFirstText(
                    GetNestedString(entry.Record, "SourceAndAssets", "Images", "ExtractedFile"),
                    GetNestedString(entry.Record, "SourceAndAssets", "Images", "OriginalFile"),
                    GetNestedString(entry.Record, "SourceAndAssets", "Images", "PrimaryFile")));

            foreach (var label in entry.Record.PublicExhibit)
            {
                if (label == null)
                {
                    continue;
                }

                string exhibitionTitle = (label.Title ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(exhibitionTitle))
                {
                    continue;
                }

                // The label subtitle decides which exhibit the card belongs to. It falls back to
                // the record's short label, designation, then inventory number, and the same text
                // is used as the card title.
                string sectionKey = GetFirstText(
                    label.Subtitle,
                    GetNestedString(entry.Record, "RecordIdentity", "SummaryDisplayLabelShort"),
                    GetNestedString(entry.Record, "RecordIdentity", "Designation"),
                    GetNestedString(entry.Record, "RecordIdentity", "InventoryNumber")) ?? string.Empty;

                string subtitle = sectionKey;

                string description = GetFirstText(
                    label.Text,
                    GetNestedString(entry.Record, "RecordIdentity", "Designation")) ?? string.Empty;

                yield return new CardItem
                {
                    Entry = entry,
                    ExhibitionTitle = exhibitionTitle,
                    SectionKey = sectionKey,
                    Subtitle = subtitle,
                    Description = description,
                    ImagePath = resolvedPath,
                    SortText = GetFirstText(
                        GetNestedString(entry.Record, "RecordIdentity", "InventoryNumber"),
                        sectionKey,
                        Path.GetFileNameWithoutExtension(entry.FilePath)) ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Builds an on-screen card: image area, bold title and description stacked from the top.
        /// With height 300 and width 220, the image gets max(92, 135) = 135 pixels, the inner width
        /// is 204, the title runs from 151 to 189, and the description gets max(54, 300 - 219) = 81
        /// pixels.
        /// </summary>
        private Control BuildCardControl(CardItem item, int width, int height)
        {
            int imageHeight = Math.Max(92, (int)Math.Round(height * 0.45));
            int innerWidth = width - 16;

            var card = new Panel
            {
                Width = width,
                Height = height,
                Margin = new Padding(0, 0, 12, 12),
                Padding = new Padding(8),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            var imageHost = new Panel
            {
                Left = 8,
                Top = 8,
                Width = innerWidth,
                Height = imageHeight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248)
            };

            // Existing image files load in the background behind a placeholder. Missing or
            // unresolved paths show "No image" at once.
            if (!string.IsNullOrWhiteSpace(item.ImagePath) && File.Exists(item.ImagePath))
            {
                var loadingControl = BuildCardMessageLabel("Loading image...");
                imageHost.Controls.Add(loadingControl);
                LoadCardImageAsync(imageHost, loadingControl, item.ImagePath);
            }
            else
            {
                imageHost.Controls.Add(BuildCardMessageLabel("No image"));
            }

            var title = new Label
            {
                Left = 8,
                Top = imageHost.Bottom + 8,
                Width = innerWidth,
                Height = 38,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.TopLeft,
                Text = item.Subtitle ?? string.Empty
            };

            var desc = new Label
            {
                Left = 8,
                Top = title.Bottom + 6,
                Width = innerWidth,
                Height = Math.Max(54, height - (title.Bottom + 24 + 6)),
                Font = new Font("Segoe UI", 8.25F, FontStyle.Regular),
                TextAlign = ContentAlignment.TopLeft,
                Text = item.Description ?? string.Empty
            };

            // Tooltips give the full text, wrapped at 72 characters, because the labels clip long
            // content.
            _toolTip.SetToolTip(card, ToolTipTextFormatter.Wrap(BuildCardToolTipText(item), 72));
            _toolTip.SetToolTip(title, ToolTipTextFormatter.Wrap(title.Text, 72));
            _toolTip.SetToolTip(desc, ToolTipTextFormatter.Wrap(desc.Text, 72));

            card.Controls.Add(imageHost);
            card.Controls.Add(title);
            card.Controls.Add(desc);
            return card;
        }

        /// <summary>
        /// Started without awaiting. The file is decoded on a pool thread, under the four-slot gate
        /// and the form's cancellation token, and the result is handed to the UI thread to replace
        /// the placeholder. An image that is not placed is disposed.
        /// </summary>
        private void LoadCardImageAsync(Panel imageHost, Control loadingControl, string imagePath)
        {
            CancellationToken token = _thumbnailLoadCancellation.Token;
            Task.Run(async () =>
            {
                Image? loadedImage = null;
                try
                {
                    // Waiting is cancelled when the form closes. The gate is released in finally
                    // even if decoding fails.
                    await _thumbnailLoadGate.WaitAsync(token).ConfigureAwait(false);

                    try
                    {
                        if (!token.IsCancellationRequested && File.Exists(imagePath))
                        {
                            loadedImage = LoadPreviewImage(imagePath);
                        }
                    }
                    finally
                    {
                        _thumbnailLoadGate.Release();
                    }

                    // LoadPreviewImage returns null on failure, and the placeholder then stays as
                    // "Loading image...".
                    if (token.IsCancellationRequested || loadedImage is null)
                    {
                        loadedImage?.Dispose();
                        return;
                    }

                    if (IsDisposed || !IsHandleCreated)
                    {
                        loadedImage.Dispose();
                        return;
                    }

                    // Controls must be touched on the UI thread. BeginInvoke queues the swap there
                    // and needs the form's handle, which is checked just before.
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed || imageHost.IsDisposed || !imageHost.IsHandleCreated)
                        {
                            loadedImage.Dispose();
                            return;
                        }

                        // When the grid was rebuilt, the placeholder is no longer in this host, so
                        // the image is dropped instead of landing on a stale card.
                        if (!ReferenceEquals(loadingControl.Parent, imageHost))
                        {
                            loadedImage.Dispose();
                            return;
                        }

                        imageHost.Controls.Remove(loadingControl);
                        loadingControl.Dispose();
                        imageHost.Controls.Add(new PictureBox
                        {
                            Dock = DockStyle.Fill,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Image = loadedImage
                        });
                    }));
                }
                catch (OperationCanceledException)
                {
                    loadedImage?.Dispose();
                }
                catch
                {
                    loadedImage?.Dispose();
                }
            }, token);
        }

        /// <summary>
        /// Grey centered text filling its parent, used for the loading and missing-image states.
        /// </summary>
        private static Control BuildCardMessageLabel(string message)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = SystemColors.GrayText,
            };
        }

        /// <summary>
        /// One line per non-blank field, ending with the record's file path.
        /// </summary>
        private static string BuildCardToolTipText(CardItem item)
        {
            return string.Join(
                Environment.NewLine,
                new[]
                {
                    item.ExhibitionTitle,
                    item.SectionKey,
                    item.Subtitle,
                    item.Description,
                    item.Entry?.FilePath
                }.Where(static value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Groups cards per section of the selected exhibition for the print dialog. Sections
        /// without cards are left out.
        /// </summary>
        private IReadOnlyList<SectionCards> GetSpecimenCardSectionGroups()
        {
            var exhibition = Selected;
            if (exhibition == null)
            {
                return Array.Empty<SectionCards>();
            }

            var groups = new List<SectionCards>();

            foreach (var section in exhibition.Sections)
            {
                var cards = BuildSpecimenExhibitionCards(exhibition.Name ?? string.Empty, section).ToList();
                if (cards.Count == 0)
                {
                    continue;
                }

                groups.Add(new SectionCards
                {
                    Section = section,
                    Cards = cards
                });
            }

            return groups;
        }

        /// <summary>
        /// One poster per section of the selected exhibition, including sections without an image.
        /// The title falls back to the subtitle, then to "Section".
        /// </summary>
        private IReadOnlyList<PosterItem> BuildPosterPages()
        {
            var exhibition = Selected;
            if (exhibition == null)
            {
                return Array.Empty<PosterItem>();
            }

            return exhibition.Sections
                .Select(section => new PosterItem
                {
                    ExhibitionName = exhibition.Name ?? string.Empty,
                    Section = section,
                    Title = GetFirstText(section.Title, section.Subtitle) ?? "Section",
                    Subtitle = section.Subtitle ?? string.Empty,
                    Description = section.Description ?? string.Empty,
                    ImagePath = ResolveCardImagePath(_path, section.PosterImagePath)
                })
                .ToList();
        }

        /// <summary>
        /// Shows a dialog of poster previews with checkboxes and options for paper size and image
        /// width. The chosen posters are rendered at full print resolution into bitmaps, previewed
        /// through PreviewOrPrintPages, and then disposed.
        /// </summary>
        private void PrintPosters()
        {
            var pages = BuildPosterPages();
            if (pages.Count == 0)
            {
                MessageBox.Show(this, "This exhibition does not contain any section.", "Posters",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new Form
            {
                Text = "Select posters to print",
                Width = 1160,
                Height = 820,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = true
            };
            HtmlHelpService.SetContext(dlg, HelpContextIds.PreviewingAndPrintingPosters);

            // RightToLeft flow puts the first-added button at the right edge, so Close is
            // rightmost and "Select all" is leftmost.
            var topBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8, 6, 8, 6)
            };

            var optionBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 0)
            };

            var cmbPaper = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120
            };
            cmbPaper.Items.AddRange(new object[]
            {
                "8 x 12 in.",
                "11 x 14 in."
            });
            cmbPaper.SelectedIndex = 0;

            var cmbImageWidth = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 170
            };
            cmbImageWidth.Items.AddRange(new object[]
            {
                "Full width image",
                "1/2 in. side margins"
            });
            cmbImageWidth.SelectedIndex = 0;

            optionBar.Controls.Add(new Label { Text = "Poster size", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            optionBar.Controls.Add(cmbPaper);
            optionBar.Controls.Add(new Label { Text = "Image width", AutoSize = true, Margin = new Padding(16, 8, 6, 0) });
            optionBar.Controls.Add(cmbImageWidth);

            var btnPrint = new Button { Text = "Close", AutoSize = true };

            var btnPdf = new Button { Text = "Preview / Print selected", AutoSize = true };
            var selectAllButton = new Button { Text = "Select all", AutoSize = true };
            var selectNoneButton = new Button { Text = "Select none", AutoSize = true };

            topBar.Controls.Add(btnPrint);
            topBar.Controls.Add(btnPdf);
            topBar.Controls.Add(selectNoneButton);
            topBar.Controls.Add(selectAllButton);

            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12)
            };

            scroll.Controls.Add(flow);

            // Pairs each checkbox with its poster, so selection can be read back in the original
            // section order.
            var items = new List<(CheckBox CheckBox, PosterItem Page)>();

            foreach (var page in pages)
            {
                var holder = new Panel
                {
                    Width = 250,
                    Height = 370,
                    Margin = new Padding(0, 0, 12, 12),
                    Padding = new Padding(6),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White
                };

                var listCheckBox = new CheckBox
                {
                    Checked = true,
                    AutoSize = true,
                    Left = 6,
                    Top = 6
                };

                var previewCard = BuildPosterControl(page, 236, 340);
                previewCard.Left = 6;
                previewCard.Top = 24;

                holder.Controls.Add(listCheckBox);
                holder.Controls.Add(previewCard);

                flow.Controls.Add(holder);
                items.Add((listCheckBox, page));
            }

            selectAllButton.Click += (_, _) =>
            {
                foreach (var item in items) item.CheckBox.Checked = true;
            };

            selectNoneButton.Click += (_, _) =>
            {
                foreach (var item in items) item.CheckBox.Checked = false;
            };

            btnPdf.Click += (_, _) =>
            {
                var selected = items
                    .Where(x => x.CheckBox.Checked)
                    .Select(x => x.Page)
                    .ToList();

                if (selected.Count == 0)
                {
                    MessageBox.Show(dlg, "Select at least one poster.", "Posters",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The caption text picks the paper. Anything other than the 11 x 14 entry gives 8
                // x 12.
                var paper = ResolvePosterOutput(cmbPaper.SelectedItem?.ToString());
                bool useHalfInchImageMargin = string.Equals(
                    cmbImageWidth.SelectedItem?.ToString(),
                    "1/2 in. side margins",
                    StringComparison.OrdinalIgnoreCase);

                // Each selected poster is rebuilt at bitmap size and drawn to an image.
                // NormalizePreviewBitmap disposes the control and its images, leaving only the
                // bitmap.
                var printPages = selected
                    .Select(page => NormalizePreviewBitmap(
                        BuildPosterControl(page, paper, useHalfInchImageMargin),
                        paper.BitmapSize.Width,
                        paper.BitmapSize.Height))
                    .ToList();

                PreviewOrPrintPages("Poster print preview", printPages, paperSize: paper.PaperSize);
                // The preview dialog is modal, so by this point printing is done and the bitmaps
                // can be freed.
                foreach (var bitmap in printPages) bitmap.Dispose();
            };

            btnPrint.Click += (_, _) => dlg.Close();

            dlg.Controls.Add(scroll);
            dlg.Controls.Add(optionBar);
            dlg.Controls.Add(topBar);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Shows a dialog of card previews grouped by section, with checkboxes and a print format
        /// choice, then renders the chosen cards into bitmaps for PreviewOrPrintPages.
        /// </summary>
        private void PrintSpecimenCards()
        {
            // Rebuilds the grid first. The section groups below build their own card lists, which
            // use the synchronous lookup fallback if the background build has not finished.
            RefreshCurrentExhibitSpecimens();

            var sections = GetSpecimenCardSectionGroups();
            if (sections.Count == 0)
            {
                MessageBox.Show(this, "No section contains associated specimen cards.", "Cards",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new Form
            {
                Text = "Select cards to print",
                Width = 1180,
                Height = 820,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = true
            };
            HtmlHelpService.SetContext(dlg, HelpContextIds.PreviewingAndPrintingSpecimenCards);

            var topBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8, 6, 8, 6)
            };

            var formatBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 0)
            };

            var cmbFormat = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 290
            };
            cmbFormat.Items.AddRange(new object[]
            {
                "Wallet 2.5 x 3.5 in. horizontal (text only)",
                "4 x 6 in. vertical (image + text)"
            });
            cmbFormat.SelectedIndex = 0;

            formatBar.Controls.Add(new Label { Text = "Card print format", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            formatBar.Controls.Add(cmbFormat);

            var btnPrint = new Button { Text = "Close", AutoSize = true };

            var btnPdf = new Button { Text = "Preview / Print selected", AutoSize = true };
            var selectAllButton = new Button { Text = "Select all", AutoSize = true };
            var selectNoneButton = new Button { Text = "Select none", AutoSize = true };

            topBar.Controls.Add(btnPrint);
            topBar.Controls.Add(btnPdf);
            topBar.Controls.Add(selectNoneButton);
            topBar.Controls.Add(selectAllButton);

            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            var flow = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(12)
            };
            scroll.Controls.Add(flow);

            // Each entry keeps the card and its section heading, so checked cards print in the
            // order shown.
            var items = new List<(CheckBox CheckBox, CardItem Card, string SectionTitle)>();
            // Section headings and card hosts are stacked by hand with this running y offset,
            // because the container is a plain Panel.
            int y = 0;

            foreach (var group in sections)
            {
                string sectionTitle = GetFirstText(group.Section.Title, group.Section.Subtitle) ?? "Section";
                var heading = new Label
                {
                    Left = 0,
                    Top = y,
                    Width = 1040,
                    Height = 28,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                    Text = sectionTitle
                };
                flow.Controls.Add(heading);
                y = heading.Bottom + 8;

                var cardsHost = new FlowLayoutPanel
                {
                    Left = 0,
                    Top = y,
                    Width = 1040,
                    AutoSize = true,
                    WrapContents = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };

                foreach (var card in group.Cards)
                {
                    var holder = new Panel
                    {
                        Width = 196,
                        Height = 278,
                        Margin = new Padding(0, 0, 12, 12),
                        Padding = new Padding(6),
                        BorderStyle = BorderStyle.FixedSingle,
                        BackColor = Color.White
                    };

                    var listCheckBox = new CheckBox
                    {
                        Checked = true,
                        AutoSize = true,
                        Left = 6,
                        Top = 6
                    };

                    var previewCard = BuildCardControl(card, 180, 240);
                    previewCard.Left = 6;
                    previewCard.Top = 24;

                    holder.Controls.Add(listCheckBox);
                    holder.Controls.Add(previewCard);

                    cardsHost.Controls.Add(holder);
                    items.Add((listCheckBox, card, sectionTitle));
                }

                flow.Controls.Add(cardsHost);
                y = cardsHost.Bottom + 12;
            }

            selectAllButton.Click += (_, _) =>
            {
                foreach (var item in items) item.CheckBox.Checked = true;
            };

            selectNoneButton.Click += (_, _) =>
            {
                foreach (var item in items) item.CheckBox.Checked = false;
            };

            btnPdf.Click += (_, _) =>
            {
                var selected = items
                    .Where(x => x.CheckBox.Checked)
                    .ToList();

                if (selected.Count == 0)
                {
                    MessageBox.Show(dlg, "Select at least one card.", "Cards",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Wallet format is the default for any caption other than the 4 x 6 entry.
                var format = ResolveSpecimenCardOutput(cmbFormat.SelectedItem?.ToString());

                var printPages = selected
                    .Select(x => NormalizePreviewBitmap(
                        BuildCardSheetControl(x.Card, format),
                        format.BitmapSize.Width,
                        format.BitmapSize.Height))
                    .ToList();

                // Landscape is passed explicitly, so the document orientation follows the format
                // and not the printer default.
                PreviewOrPrintPages("Card print preview", printPages, paperSize: format.PaperSize, landscape: format.ForceLandscape);
                foreach (var bitmap in printPages) bitmap.Dispose();
            };

            btnPrint.Click += (_, _) => dlg.Close();

            dlg.Controls.Add(scroll);
            dlg.Controls.Add(formatBar);
            dlg.Controls.Add(topBar);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Scaled-down poster for the selection dialog, where each is 236 by 340. At that size the
        /// small font set applies, the image area is max(150, round(340 × 0.58)) = 197 pixels, and
        /// the inner width is 212.
        /// </summary>
        private Control BuildPosterControl(PosterItem item, int width, int height)
        {
            // Large fonts apply from 800 pixels wide or 1000 tall, so one method serves both
            // thumbnail and large layouts.
            bool large = width >= 800 || height >= 1000;
            float titleFontSize = large ? 32F : 14F;
            float subtitleFontSize = large ? 18F : 10F;
            float descriptionFontSize = large ? 16F : 9F;
            int titleHeight = large ? 90 : 40;
            int subtitleHeight = large ? 48 : 34;
            int imageHeight = large
                ? Math.Max(520, (int)Math.Round(height * 0.48))
                : Math.Max(150, (int)Math.Round(height * 0.58));
            int innerWidth = width - 24;

            var page = new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                Padding = new Padding(12),
                BorderStyle = BorderStyle.FixedSingle
            };

            var title = new Label
            {
                Left = 12,
                Top = 12,
                Width = innerWidth,
                Height = titleHeight,
                Font = new Font("Segoe UI", titleFontSize, FontStyle.Bold),
                Text = item.Title,
                AutoEllipsis = false
            };

            var subtitle = new Label
            {
                Left = 12,
                Top = title.Bottom + 4,
                Width = innerWidth,
                Height = subtitleHeight,
                Font = new Font("Segoe UI", subtitleFontSize, FontStyle.Regular),
                ForeColor = Color.DimGray,
                Text = item.Subtitle ?? string.Empty,
                AutoEllipsis = false
            };

            var imageHost = new Panel
            {
                Left = 12,
                Top = subtitle.Bottom + 10,
                Width = innerWidth,
                Height = imageHeight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248)
            };

            if (!string.IsNullOrWhiteSpace(item.ImagePath) && File.Exists(item.ImagePath))
            {
                // A file that exists but cannot be decoded also shows "No image".
                var image = LoadPreviewImage(item.ImagePath);
                if (image != null)
                {
                    imageHost.Controls.Add(new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = image
                    });
                }
                else
                {
                    imageHost.Controls.Add(BuildCardMessageLabel("No image"));
                }
            }
            else
            {
                imageHost.Controls.Add(BuildCardMessageLabel("No image"));
            }

            // The details height is at least 120 pixels. Otherwise it is what remains below the
            // image minus 28.
            var details = new Label
            {
                Left = 12,
                Top = imageHost.Bottom + 16,
                Width = innerWidth,
                Height = Math.Max(120, height - (imageHost.Bottom + 28)),
                Font = new Font("Segoe UI", descriptionFontSize, FontStyle.Regular),
                Text = item.Description ?? string.Empty,
                AutoEllipsis = false
            };

            page.Controls.Add(title);
            page.Controls.Add(subtitle);
            page.Controls.Add(imageHost);
            page.Controls.Add(details);
            return page;
        }

        /// <summary>
        /// Print-resolution poster whose spacing follows the page's pixels per inch. For the 8 x 12
        /// page (1200 by 1800 at 150 ppi): margin max(24, 42) = 42, text width 1116, image area 972
        /// pixels tall, and title font max(32, min(50, 36)) = 36 points.
        /// </summary>
        private Control BuildPosterControl(PosterItem item, PrintPageSpec format, bool useHalfInchImageMargin)
        {
            int pageWidth = format.BitmapSize.Width;
            int pageHeight = format.BitmapSize.Height;
            float dpi = format.PixelsPerInch;

            int margin = Math.Max(24, (int)Math.Round(dpi * 0.28f));
            // The half-inch option narrows only the image: 75 pixels per side at 150 ppi, giving
            // 1050 instead of 1116. Titles and text keep the normal margin.
            int sideMargin = useHalfInchImageMargin
                ? (int)Math.Round(dpi * 0.5f)
                : margin;
            int textWidth = pageWidth - (margin * 2);
            int innerWidth = Math.Max(80, pageWidth - (sideMargin * 2));

            // Font sizes scale with page width between fixed bounds. The 11 x 14 page at 1650
            // pixels gives a 49.5-point title, just under the 50 cap.
            float titleFontSize = Math.Max(32f, Math.Min(50f, pageWidth * 0.03f));
            float subtitleFontSize = Math.Max(18f, Math.Min(28f, pageWidth * 0.016f));
            float descriptionFontSize = Math.Max(16f, Math.Min(24f, pageWidth * 0.0135f));

            int titleHeight = Math.Max(110, (int)Math.Round(dpi * 0.85f));
            int subtitleHeight = Math.Max(48, (int)Math.Round(dpi * 0.38f));
            int imageHeight = (int)Math.Round(pageHeight * 0.54f);

            var page = new Panel
            {
                Width = pageWidth,
                Height = pageHeight,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var title = new Label
            {
                Left = margin,
                Top = margin,
                Width = textWidth,
                Height = titleHeight,
                Font = new Font("Segoe UI", titleFontSize, FontStyle.Bold),
                Text = item.Title,
                AutoEllipsis = false
            };

            var subtitle = new Label
            {
                Left = margin,
                Top = title.Bottom + Math.Max(8, (int)Math.Round(dpi * 0.06f)),
                Width = textWidth,
                Height = subtitleHeight,
                Font = new Font("Segoe UI", subtitleFontSize, FontStyle.Regular),
                ForeColor = Color.DimGray,
                Text = item.Subtitle ?? string.Empty,
                AutoEllipsis = false
            };

            var imageHost = new Panel
            {
                Left = sideMargin,
                Top = subtitle.Bottom + Math.Max(16, (int)Math.Round(dpi * 0.12f)),
                Width = innerWidth,
                Height = imageHeight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248)
            };

            if (!string.IsNullOrWhiteSpace(item.ImagePath) && File.Exists(item.ImagePath))
            {
                var image = LoadPreviewImage(item.ImagePath);
                if (image != null)
                {
                    imageHost.Controls.Add(new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = image
                    });
                }
                else
                {
                    imageHost.Controls.Add(BuildCardMessageLabel("No image"));
                }
            }
            else
            {
                imageHost.Controls.Add(BuildCardMessageLabel("No image"));
            }

            var details = new Label
            {
                Left = margin,
                Top = imageHost.Bottom + Math.Max(18, (int)Math.Round(dpi * 0.14f)),
                Width = textWidth,
                Height = Math.Max(120, pageHeight - (imageHost.Bottom + margin + 20)),
                Font = new Font("Segoe UI", descriptionFontSize, FontStyle.Regular),
                Text = item.Description ?? string.Empty,
                AutoEllipsis = false
            };

            page.Controls.Add(title);
            page.Controls.Add(subtitle);
            page.Controls.Add(imageHost);
            page.Controls.Add(details);

            return page;
        }

        /// <summary>
        /// Anything other than the horizontal text-only layout gets the vertical card with an
        /// image.
        /// </summary>
        private Control BuildCardSheetControl(CardItem item, CardPrintFormat format)
        {
            return format.Layout != CardLayoutKind.HorizontalTextOnly
                ? BuildCardVerticalControl(item, format.BitmapSize.Width, format.BitmapSize.Height)
                : BuildCardHorizontalControl(item, format.BitmapSize.Width, format.BitmapSize.Height);
        }

        /// <summary>
        /// Prints pre-rendered bitmaps one per page through a preview dialog. Margins are zero and
        /// the origin is the page corner, so each bitmap is fitted to the full page bounds and
        /// centered.
        /// </summary>
        private void PreviewOrPrintPages(string title, IReadOnlyList<Bitmap> pages, PaperSize? paperSize = null, bool? landscape = null)
        {
            if (pages == null || pages.Count == 0)
            {
                return;
            }

            using var document = new PrintDocument();
            using var previewDialog = new PrintPreviewDialog
            {
                Document = document,
                Width = 1200,
                Height = 900
            };

            int pageIndex = 0;
            document.DocumentName = title;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.OriginAtMargins = false;

            if (paperSize != null)
            {
                // The paper is set on both the document and the printer defaults, so the preview
                // and the printer use the same size.
                document.DefaultPageSettings.PaperSize = paperSize;
                document.PrinterSettings.DefaultPageSettings.PaperSize = paperSize;
            }

            if (landscape.HasValue)
            {
                document.DefaultPageSettings.Landscape = landscape.Value;
                document.PrinterSettings.DefaultPageSettings.Landscape = landscape.Value;
            }

            // The preview renders the document again when the user prints from it. Resetting the
            // index on BeginPrint makes each pass start from the first bitmap.
            document.BeginPrint += (_, _) => pageIndex = 0;
            document.PrintPage += (_, e) =>
            {
                // Draws from a copy of the stored bitmap. The copy is disposed after each page
                // while the original stays available for later passes.
                using var page = new Bitmap(pages[pageIndex]);

                e.Graphics.Clear(Color.White);

                var bounds = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
                var imageBounds = GetFittedImageBounds(page.Size, bounds);

                e.Graphics.DrawImage(page, imageBounds);
                pageIndex++;
                e.HasMorePages = pageIndex < pages.Count;
            };

            previewDialog.ShowDialog(this);
        }

        /// <summary>
        /// Uniform scale that fits the whole image and centers it. A 1200 by 1800 bitmap on an 800
        /// by 1100 page uses scale min(0.667, 0.611) = 0.611, drawing 733 by 1100 at x = 33. An
        /// empty image size returns the full bounds.
        /// </summary>
        private static Rectangle GetFittedImageBounds(Size imageSize, Rectangle bounds)
        {
            if (imageSize.Width <= 0 || imageSize.Height <= 0)
            {
                return bounds;
            }

            float scaleX = (float)bounds.Width / imageSize.Width;
            float scaleY = (float)bounds.Height / imageSize.Height;
            float scale = Math.Min(scaleX, scaleY);

            int drawWidth = (int)Math.Round(imageSize.Width * scale);
            int drawHeight = (int)Math.Round(imageSize.Height * scale);

            int x = bounds.X + ((bounds.Width - drawWidth) / 2);
            int y = bounds.Y + ((bounds.Height - drawHeight) / 2);

            return new Rectangle(x, y, drawWidth, drawHeight);
        }

        /// <summary>
        /// Sizes the control to the target, lays it out and paints it into a new bitmap. The
        /// control and its images are disposed here, so callers must not reuse the control.
        /// </summary>
        private static Bitmap NormalizePreviewBitmap(Control control, int width, int height)
        {
            control.Width = width;
            control.Height = height;
            control.PerformLayout();

            var bitmap = new Bitmap(width, height);
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, width, height));

            DisposePreviewImages(control);
            control.Dispose();

            return bitmap;
        }

        /// <summary>
        /// Detaches and disposes every PictureBox image in the tree, since disposing the controls
        /// would leave the images alive.
        /// </summary>
        private static void DisposePreviewImages(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is PictureBox pictureBox)
                {
                    var image = pictureBox.Image;
                    pictureBox.Image = null;
                    image?.Dispose();
                }

                if (child.HasChildren)
                {
                    DisposePreviewImages(child);
                }
            }
        }

        /// <summary>
        /// Reads through a shared stream and copies into a new Bitmap, so the file is not held open
        /// or locked after this returns. Any failure returns null.
        /// </summary>
        private static Image? LoadPreviewImage(string absolutePath)
        {
            try
            {
                using var fs = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var source = Image.FromStream(fs);
                return new Bitmap(source);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a stored image path against the record's folder, the collection images and data
        /// folders, and the application folder. A file must have a supported extension. A folder
        /// yields its first supported image in case-insensitive alphabetical order. Anything else
        /// gives null.
        /// </summary>
        private static string? ResolveCardImagePath(string jsonFilePath, string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return null;
            }

            string resolved = ImageFolderResolver.ResolveFilePath(rawPath, null, new[]
            {
                Path.GetDirectoryName(jsonFilePath),
                CollectionDataPathProvider.ImagesFolder,
                CollectionDataPathProvider.DataFolder,
                AppContext.BaseDirectory
            });

            if (string.IsNullOrWhiteSpace(resolved))
            {
                return null;
            }

            if (File.Exists(resolved))
            {
                return IsSupportedImage(resolved) ? resolved : null;
            }

            if (!Directory.Exists(resolved))
            {
                return null;
            }

            try
            {
                return Directory.EnumerateFiles(resolved)
                    .Where(IsSupportedImage)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extension check ignoring case. These are the same types the poster browse dialog offers.
        /// </summary>
        private static bool IsSupportedImage(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".tif" or ".tiff" or ".webp";
        }

        /// <summary>
        /// Trims, with null treated as empty. This is the form used for title and section-key
        /// comparisons.
        /// </summary>
        private static string NormalizeText(string? value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the first argument with non-whitespace content, trimmed, or null when none has
        /// any.
        /// </summary>
        private static string? GetFirstText(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Follows a chain of property names through reflection. Any missing property or null value
        /// along the way gives null. A string result is trimmed, with blank becoming null, and
        /// other values use ToString.
        /// </summary>
        private static string? GetNestedString(object? source, params string[] path)
        {
            object? current = source;
            foreach (var part in path)
            {
                current = GetPropertyValue(current, part);
                if (current == null)
                {
                    return null;
                }
            }

            if (current is string text)
            {
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }

            return current!.ToString();
        }

        /// <summary>
        /// Public instance properties are matched ignoring case. An unknown name gives null rather
        /// than an exception.
        /// </summary>
        private static object? GetPropertyValue(object? source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            return source.GetType()
                .GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public)?
                .GetValue(source);
        }

        /// <summary>
        /// Appends a caption and control as a new auto-sized row. RowCount++ returns the old count,
        /// which is the new row's index.
        /// </summary>
        private void AddRow(TableLayoutPanel layout, string label, Control ctl)
        {
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lbl = new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };

            ctl.Dock = DockStyle.Top;
            ctl.Margin = new Padding(3, 3, 3, 6);

            layout.Controls.Add(lbl, 0, row);
            layout.Controls.Add(ctl, 1, row);
        }

        /// <summary>
        /// Deep copy: new lists for exclusions and assignments, and a new object for each
        /// assignment, so the duplicate shares no mutable state with the source.
        /// </summary>
        private static ExhibitionSection CloneSection(ExhibitionSection s)
        {
            return new ExhibitionSection
            {
                Title = s.Title,
                Subtitle = s.Subtitle,
                Description = s.Description,
                PosterImagePath = s.PosterImagePath,
                UseExplicitSpecimens = s.UseExplicitSpecimens,
                ExcludedLegacyRecordPaths = (s.ExcludedLegacyRecordPaths ?? new List<string>()).ToList(),
                Specimens = (s.Specimens ?? new List<ExhibitionSpecimenAssignment>())
                    .Select(item => new ExhibitionSpecimenAssignment
                    {
                        RecordPath = item.RecordPath,
                        DisplayCase = item.DisplayCase,
                        Position = item.Position,
                        DisplayNote = item.DisplayNote,
                        LabelReady = item.LabelReady,
                        Installed = item.Installed,
                        Returned = item.Returned,
                        AddedUtc = item.AddedUtc,
                        MigratedFromSpecimenRecord = item.MigratedFromSpecimenRecord
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Marks unsaved changes from user edits. It is ignored while controls are filled or in
        /// read-only mode, and it repaints the list so a renamed exhibition shows at once.
        /// </summary>
        private void OnFieldChanged()
        {
            if (_suppress) return;
            if (_isReadOnlyPreview) return;
            _dirty = true;
            UpdateTitle();
            RefreshListRow();
        }

        /// <summary>
        /// Places the splitter so the editor keeps most of the width. Both minimum sizes are
        /// cleared first so the new distance cannot clash with old limits.
        /// </summary>
        private void SplitLayout()
        {
            int total = _split.ClientSize.Width;
            int splitterWidth = _split.SplitterWidth;
            if (total <= splitterWidth)
            {
                return;
            }

            int allowed = total - splitterWidth;

            // Set minimums before choosing the distance. WinForms resolves the
            // two interacting constraints independently, which can otherwise
            // leave the left manager panel far wider than our fallback value.
            _split.Panel1MinSize = 0;
            _split.Panel2MinSize = 0;

            // Below 910 pixels the fixed limits cannot both hold, since 150 + 760 = 910. Here the
            // list gets a fifth of the width, capped at 220 and at least 1: for 800 pixels
            // available that is 160.
            if (allowed < 910)
            {
                // Small window: prioritize the editor's maximum size while still
                // leaving a useful exhibition list. Clamp again at the extreme
                // edge so WinForms cannot reject the assignment.
                int target = Math.Min(220, Math.Max(1, allowed / 5));
                _split.SplitterDistance = Math.Clamp(target, 0, Math.Max(0, allowed));
                return;
            }

            // From 910 up, the upper bound allowed − 760 is at least 150, so Math.Clamp never sees
            // a maximum below its minimum. At 1200 available the bound is 440 and the distance
            // stays 220.
            _split.SplitterDistance = Math.Clamp(220, 150, allowed - 760);
            _split.Panel1MinSize = 150;
            _split.Panel2MinSize = 760;
        }

        /// <summary>
        /// A user selection loads the editor; rebinding with _suppress set does not.
        /// </summary>
        private void OnSelect()
        {
            if (_suppress) return;
            LoadExhibitionToEditor();
        }

        /// <summary>
        /// Shared toolbar button style: auto-sized with padding around the caption.
        /// </summary>
        internal static void StyleToolButton(ToolStripButton button)
        {
            button.AutoSize = true;
            button.Padding = new Padding(9, 4, 9, 4);
            button.Margin = new Padding(2, 1, 2, 1);
        }

        /// <summary>
        /// Shared push-button style: auto-sized, at least 34 pixels tall and minimumWidth wide.
        /// </summary>
        internal static void StyleButton(Button button, int minimumWidth = 82)
        {
            button.AutoSize = true;
            button.MinimumSize = new Size(minimumWidth, 34);
            button.Padding = new Padding(8, 3, 8, 3);
            button.Margin = new Padding(3, 2, 3, 2);
        }

        /// <summary>
        /// Card print layouts. BuildCardSheetControl selects the vertical builder for anything
        /// other than HorizontalTextOnly.
        /// </summary>
        private enum CardLayoutKind
        {
            HorizontalTextOnly = 0,
            VerticalWithImage = 1
        }

        /// <summary>
        /// Paper size plus the bitmap size rendered for it. PaperSize dimensions are in hundredths
        /// of an inch.
        /// </summary>
        private sealed class PrintPageSpec
        {
            public PrintPageSpec(PaperSize paperSize, Size bitmapSize)
            {
                PaperSize = paperSize;
                BitmapSize = bitmapSize;
            }

            public PaperSize PaperSize { get; }
            public Size BitmapSize { get; }
            /// <summary>
            /// Bitmap pixels per inch of paper width, for example 1200 / (800 / 100) = 150 for the
            /// 8 x 12 poster. A non-positive paper width gives 150.
            /// </summary>
            public float PixelsPerInch
            {
                get
                {
                    if (PaperSize.Width <= 0)
                    {
                        return 150f;
                    }

                    return BitmapSize.Width / (PaperSize.Width / 100f);
                }
            }
        }

        /// <summary>
        /// Card output: paper, bitmap size, layout and orientation. Pixels per inch are computed
        /// the same way as for posters.
        /// </summary>
        private sealed class CardPrintFormat
        {
            public CardPrintFormat(PaperSize paperSize, Size bitmapSize, CardLayoutKind layout, bool forceLandscape)
            {
                PaperSize = paperSize;
                BitmapSize = bitmapSize;
                Layout = layout;
                ForceLandscape = forceLandscape;
            }

            public PaperSize PaperSize { get; }
            public Size BitmapSize { get; }
            public CardLayoutKind Layout { get; }
            public bool ForceLandscape { get; }
            public float PixelsPerInch
            {
                get
                {
                    if (PaperSize.Width <= 0)
                    {
                        return 150f;
                    }

                    // Wallet format: 700 / (350 / 100) = 200. The 4 x 6 format: 600 / 4 = 150.
                    return BitmapSize.Width / (PaperSize.Width / 100f);
                }
            }
        }

        /// <summary>
        /// One card in the grid or print set. Subtitle is the card's bold title, SectionKey ties it
        /// to an exhibit, and SortText orders the cards.
        /// </summary>
        private sealed class CardItem
        {
            public RecordEntry Entry { get; set; } = null!;
            public string? ImagePath { get; set; }
            public string ExhibitionTitle { get; set; } = string.Empty;
            public string SectionKey { get; set; } = string.Empty;
            public string Subtitle { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string SortText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Cards of one section for the print dialog. Only sections with at least one card are
        /// created.
        /// </summary>
        private sealed class SectionCards
        {
            public ExhibitionSection Section { get; set; } = null!;
            public List<CardItem> Cards { get; set; } = new();
        }

        /// <summary>
        /// Data for one section poster. ImagePath is already resolved to a file path or null.
        /// </summary>
        private sealed class PosterItem
        {
            public ExhibitionSection Section { get; set; } = null!;
            public string? ImagePath { get; set; }
            public string ExhibitionName { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string Subtitle { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Any caption other than the 11 x 14 entry, including null, selects 8 x 12. Both bitmaps
        /// work out to 150 pixels per inch.
        /// </summary>
        private static PrintPageSpec ResolvePosterOutput(string? selectedText)
        {
            if (string.Equals(selectedText, "11 x 14 in.", StringComparison.OrdinalIgnoreCase))
            {
                return new PrintPageSpec(
                    new PaperSize("Photo 11x14", 1100, 1400),
                    new Size(1650, 2100));
            }

            return new PrintPageSpec(
                new PaperSize("Photo 8x12", 800, 1200),
                new Size(1200, 1800));
        }

        /// <summary>
        /// Any caption other than the 4 x 6 entry, including null, selects the wallet card in
        /// text-only layout at 700 by 500 pixels.
        /// </summary>
        private static CardPrintFormat ResolveSpecimenCardOutput(string? selectedText)
        {
            if (string.Equals(selectedText, "4 x 6 in. vertical (image + text)", StringComparison.OrdinalIgnoreCase))
            {
                return new CardPrintFormat(
                    new PaperSize("Photo 4x6", 400, 600),
                    new Size(600, 900),
                    CardLayoutKind.VerticalWithImage,
                    forceLandscape: false);
            }

            return new CardPrintFormat(
                new PaperSize("Photo Wallet 3.5x2.5", 350, 250),
                new Size(700, 500),
                CardLayoutKind.HorizontalTextOnly,
                forceLandscape: false);
        }

        /// <summary>
        /// Text-only card: at 700 by 500 with 28-pixel padding, the title spans 28 to 124 and the
        /// body starts at 134 with height 500 − 124 − 28 − 10 = 338, ending 28 pixels above the
        /// bottom edge.
        /// </summary>
        private Control BuildCardHorizontalControl(CardItem item, int width, int height)
        {
            int padding = 28;
            int innerWidth = width - (padding * 2);

            var page = new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var title = new Label
            {
                Left = padding,
                Top = padding,
                Width = innerWidth,
                Height = 96,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                Text = item.Subtitle ?? string.Empty,
                AutoEllipsis = false
            };

            var body = new Label
            {
                Left = padding,
                Top = title.Bottom + 10,
                Width = innerWidth,
                Height = height - title.Bottom - padding - 10,
                Font = new Font("Segoe UI", 14F, FontStyle.Regular),
                Text = item.Description ?? string.Empty,
                AutoEllipsis = false
            };

            page.Controls.Add(title);
            page.Controls.Add(body);
            return page;
        }

        /// <summary>
        /// Image card: at 600 by 900, the image area is max(260, 432) = 432 pixels, so it ends at
        /// 458. The title spans 472 to 564, and the body starts at 572 with max(80, 900 − 564 − 34)
        /// = 302 pixels, ending at the 26-pixel bottom padding.
        /// </summary>
        private Control BuildCardVerticalControl(CardItem item, int width, int height)
        {
            int padding = 26;
            int innerWidth = width - (padding * 2);
            int imageHeight = Math.Max(260, (int)Math.Round(height * 0.48));

            var page = new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var imageHost = new Panel
            {
                Left = padding,
                Top = padding,
                Width = innerWidth,
                Height = imageHeight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248)
            };

            if (!string.IsNullOrWhiteSpace(item.ImagePath) && File.Exists(item.ImagePath))
            {
                var image = LoadPreviewImage(item.ImagePath);
                if (image != null)
                {
                    imageHost.Controls.Add(new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = image
                    });
                }
                else
                {
                    imageHost.Controls.Add(BuildCardMessageLabel("No image"));
                }
            }
            else
            {
                imageHost.Controls.Add(BuildCardMessageLabel("No image"));
            }

            var title = new Label
            {
                Left = padding,
                Top = imageHost.Bottom + 14,
                Width = innerWidth,
                Height = 92,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                Text = item.Subtitle ?? string.Empty,
                AutoEllipsis = false
            };

            var body = new Label
            {
                Left = padding,
                Top = title.Bottom + 8,
                Width = innerWidth,
                Height = Math.Max(80, height - title.Bottom - padding - 8),
                Font = new Font("Segoe UI", 12F, FontStyle.Regular),
                Text = item.Description ?? string.Empty,
                AutoEllipsis = false
            };

            page.Controls.Add(imageHost);
            page.Controls.Add(title);
            page.Controls.Add(body);
            return page;
        }
    }
}

/*
 * Shows a browsable catalogue of label-sheet definitions from AverySheetCatalogueStore, filtered
 * by search text and category, with a drawn thumbnail and geometry details for the selected sheet.
 * The constructor builds the layout, wires events and calls Reload, which refreshes the cached
 * catalogue and the category list before handing off to PopulateList. PopulateList rebuilds list
 * items and thumbnails from that cache and selects one item, and the list's selection event drives
 * ShowSelected to fill the detail pane and set button states. In selection mode the chosen sheet
 * is stored as a clone in SelectedSheet and the dialog closes with OK. Administrator actions open
 * AverySheetEditorForm or delete through the store, then reload so the list shows the change.
 */
using CalteMex.Help.WinForms;
using CalteMex.Security;
using CalteMex.Theming;
using System.Diagnostics;

namespace CalteMex.Labels;

/// <summary>
/// Callers that want a sheet back pass selectionMode true, then read SelectedSheet after ShowDialog
/// returns OK.
/// </summary>
public sealed class AverySheetCatalogueForm : Form
{
    private readonly TextBox _search = new();
    private readonly ComboBox _category = new();
    private readonly ListView _list = new();
    /// <summary>
    /// Holds one thumbnail per listed sheet, keyed by sheet Id. It is never added to Controls, so
    /// Dispose releases it explicitly.
    /// </summary>
    private readonly ImageList _images = new();
    private readonly Label _title = new();
    private readonly TextBox _description = new();
    private readonly Label _products = new();
    private readonly Label _size = new();
    private readonly Label _grid = new();
    private readonly Label _geometry = new();
    private readonly Label _source = new();
    private readonly Button _useButton = new() { Text = "Use selected sheet", AutoSize = true };
    private readonly Button _editButton = new() { Text = "Edit custom...", AutoSize = true };
    private readonly Button _duplicateButton = new() { Text = "Duplicate / customize...", AutoSize = true };
    private readonly Button _deleteButton = new() { Text = "Delete custom", AutoSize = true };
    /// <summary>
    /// Set once in the constructor. It decides whether the Use button is visible and whether
    /// double-click and Enter pick a sheet.
    /// </summary>
    private readonly bool _selectionMode;
    /// <summary>
    /// The full, unfiltered catalogue from the last successful Reload. Searching and category
    /// filtering run over this cache without going back to the store. If LoadAll throws, the
    /// previous contents stay in place.
    /// </summary>
    private IReadOnlyList<AverySheetDefinition> _all = Array.Empty<AverySheetDefinition>();

    /// <summary>
    /// Stays null unless UseSelectedSheet ran. It holds the result of Clone on the chosen sheet
    /// rather than the list item's own instance.
    /// </summary>
    public AverySheetDefinition? SelectedSheet { get; private set; }

    /// <summary>
    /// preferredSheetId picks the initially selected item. If it is null or not among the listed
    /// sheets, the first item is selected instead.
    /// </summary>
    public AverySheetCatalogueForm(bool selectionMode = false, string? preferredSheetId = null)
    {
        _selectionMode = selectionMode;
        Text = "CalteMex — Advanced Label Library / Avery Catalogue";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(980, 650);
        Size = new Size(1240, 790);
        ShowInTaskbar = false;
        KeyPreview = true;
        HtmlHelpService.SetContext(this, HelpContextIds.AdvancedLabelLibraryAveryCatalogue);
        // Controls must exist before events attach to them, and HookEvents must run before Reload.
        // The first selection made by PopulateList then raises ShowSelected, which fills the
        // detail pane and sets the buttons.
        BuildChrome();
        HookEvents();
        Reload(preferredSheetId);
        ApplicationThemeManager.Register(this);
    }

    protected override void Dispose(bool disposing)
    {
        // The image list lives outside the control tree, so base disposal would not reach its
        // bitmaps.
        if (disposing) _images.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The layout is a single-column shell with three rows: a fixed 92-pixel header, a fixed
    /// 48-pixel toolbar, and a split container that takes the rest. The split holds the thumbnail
    /// list on the left and the detail pane on the right.
    /// </summary>
    private void BuildChrome()
    {
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(shell);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(14, 10, 14, 8),
            ColumnCount = 2,
            RowCount = 2
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Controls.Add(new Label
        {
            Text = "Advanced Label Library / Avery Catalogue",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 13F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        header.Controls.Add(new Label
        {
            Text = "Search by Avery product number, label size, category, or manufacturer. Commercial sheet geometry is shared across CalteMex users.",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 1);
        var headerButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill
        };
        var help = new Button { Text = "?", Width = 42, Height = 32, TabStop = false, AccessibleName = "Avery catalogue help" };
        help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.AdvancedLabelLibraryAveryCatalogue);
        HtmlHelpService.SetContext(help, HelpContextIds.AdvancedLabelLibraryAveryCatalogue);
        // Together with CancelButton = close at the end, this makes both the button and Esc close
        // the form with DialogResult.Cancel.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        headerButtons.Controls.Add(help);
        headerButtons.Controls.Add(close);
        header.Controls.Add(headerButtons, 1, 0);
        // Spanning both header rows keeps the help and close buttons pinned to the right of the
        // title and the subtitle.
        header.SetRowSpan(headerButtons, 2);
        shell.Controls.Add(header, 0, 0);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(14, 8, 14, 6),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        toolbar.Controls.Add(new Label
        {
            Text = "Search:",
            AutoSize = true,
            Margin = new Padding(0, 7, 6, 0)
        });
        _search.Width = 260;
        toolbar.Controls.Add(_search);
        toolbar.Controls.Add(new Label
        {
            Text = "Category:",
            AutoSize = true,
            Margin = new Padding(18, 7, 6, 0)
        });
        _category.Width = 170;
        // A drop-down list only allows categories that Reload added. PopulateList filters on the
        // selected item's text.
        _category.DropDownStyle = ComboBoxStyle.DropDownList;
        toolbar.Controls.Add(_category);
        shell.Controls.Add(toolbar, 0, 1);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel2,
            SplitterWidth = 7
        };
        shell.Controls.Add(split, 0, 2);
        // Sizing first runs once the form is shown. Later size changes rerun it only after the
        // window handle exists, so the detail pane is held near its target width.
        Shown += (_, _) => ConfigureCatalogueSplit(split);
        split.SizeChanged += (_, _) =>
        {
            if (IsHandleCreated)
            {
                ConfigureCatalogueSplit(split);
            }
        };

        _images.ColorDepth = ColorDepth.Depth32Bit;
        // Matches the 190 × 145 bitmap that RenderThumbnail draws, so thumbnails are not rescaled.
        _images.ImageSize = new Size(190, 145);
        _list.Dock = DockStyle.Fill;
        _list.View = View.LargeIcon;
        _list.LargeImageList = _images;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.LabelWrap = true;
        _list.ShowItemToolTips = true;
        _list.ShowGroups = true;
        _list.UseCompatibleStateImageBehavior = false;
        _list.BorderStyle = BorderStyle.FixedSingle;
        split.Panel1.Padding = new Padding(14, 4, 6, 12);
        split.Panel1.Controls.Add(_list);

        var detail = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 4, 14, 12),
            ColumnCount = 1,
            RowCount = 8
        };
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Rows 2 to 6 are the five fixed-height fact labels. Row 0 is the 48-pixel title, row 1
        // gives the description all spare height, and row 7 sizes itself to the action buttons.
        for (var row = 2; row <= 6; row++)
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        split.Panel2.Controls.Add(detail);

        _title.Dock = DockStyle.Fill;
        _title.Font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
        _title.AutoEllipsis = true;
        _title.TextAlign = ContentAlignment.MiddleLeft;
        detail.Controls.Add(_title, 0, 0);

        _description.Multiline = true;
        _description.ReadOnly = true;
        _description.Dock = DockStyle.Fill;
        _description.ScrollBars = ScrollBars.Vertical;
        _description.BackColor = SystemColors.Control;
        _description.BorderStyle = BorderStyle.None;
        _description.TabStop = false;
        detail.Controls.Add(_description, 0, 1);
        foreach (var label in new[] { _products, _size, _grid, _geometry, _source })
        {
            label.Dock = DockStyle.Fill;
            label.AutoEllipsis = true;
            label.TextAlign = ContentAlignment.MiddleLeft;
        }
        detail.Controls.Add(_products, 0, 2);
        detail.Controls.Add(_size, 0, 3);
        detail.Controls.Add(_grid, 0, 4);
        detail.Controls.Add(_geometry, 0, 5);
        detail.Controls.Add(_source, 0, 6);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 8, 0, 0)
        };
        // Hidden outside selection mode, and disabled until ShowSelected finds a sheet.
        _useButton.Visible = _selectionMode;
        _useButton.Enabled = false;
        actions.Controls.Add(_useButton);
        // Enabled from the administrator flag only at build time. The click handlers check the
        // flag again before acting.
        var newCustom = new Button { Text = "New custom sheet...", AutoSize = true, Enabled = CalteMexSession.IsAdministrator };
        actions.Controls.Add(newCustom);
        actions.Controls.Add(_duplicateButton);
        actions.Controls.Add(_editButton);
        actions.Controls.Add(_deleteButton);
        var openFolder = new Button { Text = "Open catalogue folder", AutoSize = true, Enabled = CalteMexSession.IsAdministrator };
        actions.Controls.Add(openFolder);
        detail.Controls.Add(actions, 0, 7);

        newCustom.Click += (_, _) => CreateCustom();
        _duplicateButton.Click += (_, _) => DuplicateCustomize();
        _editButton.Click += (_, _) => EditCustom();
        _deleteButton.Click += (_, _) => DeleteCustom();
        _useButton.Click += (_, _) => UseSelectedSheet();
        openFolder.Click += (_, _) => OpenCatalogueFolder();

        CancelButton = close;
    }

    private void HookEvents()
    {
        // Every keystroke or category change refilters. Passing the current Id keeps that sheet
        // selected if it still matches the filter.
        _search.TextChanged += (_, _) => PopulateList(CurrentSheet?.Id);
        _category.SelectedIndexChanged += (_, _) => PopulateList(CurrentSheet?.Id);
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        // Double-click picks a sheet only in selection mode; otherwise it does nothing.
        _list.DoubleClick += (_, _) => { if (_selectionMode && CurrentSheet != null) UseSelectedSheet(); };
        // KeyPreview lets the form see these keys before the focused control does. F1 opens help,
        // F5 reloads from the store and keeps the current selection, and Enter picks the sheet in
        // selection mode.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1)
            {
                HtmlHelpService.ShowContext(this, HelpContextIds.AdvancedLabelLibraryAveryCatalogue);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F5)
            {
                Reload(CurrentSheet?.Id);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Enter && _selectionMode && CurrentSheet != null)
            {
                UseSelectedSheet();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Reads the sheet from the Tag of the first selected item. MultiSelect is off, so there is at
    /// most one, and the result is null when nothing is selected.
    /// </summary>
    private AverySheetDefinition? CurrentSheet
        => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as AverySheetDefinition : null;

    /// <summary>
    /// Rereads the store and rebuilds the category list, keeping the previously chosen category
    /// when it still exists. The comparison ignores case. If the category is gone, FindIndex
    /// returns -1 and Math.Max turns that into 0, which is "All". Any failure is shown in a message
    /// box and leaves the list as it was.
    /// </summary>
    private void Reload(string? preferredId)
    {
        try
        {
            _all = AverySheetCatalogueStore.LoadAll();
            var previousCategory = _category.SelectedItem?.ToString() ?? "All";
            _category.BeginUpdate();
            _category.Items.Clear();
            _category.Items.Add("All");
            // Blank categories are skipped. Duplicates that differ only in case collapse to one
            // entry, and the rest are sorted alphabetically after the fixed "All" entry.
            foreach (var category in _all.Select(s => s.Category).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(s => s))
            {
                _category.Items.Add(category);
            }
            var index = _category.Items.Cast<object>().ToList().FindIndex(o => string.Equals(o.ToString(), previousCategory, StringComparison.CurrentCultureIgnoreCase));
            // Changing the selected index raises the category handler, so the list may already be
            // refilled with the current selection. The explicit call below then applies
            // preferredId.
            _category.SelectedIndex = Math.Max(0, index);
            _category.EndUpdate();
            PopulateList(preferredId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Avery catalogue", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Filters the cache by category and then by a case-insensitive substring search over
    /// SearchText. For example, the query "1.5" matches any sheet whose width or height formats as
    /// 1.5. The list, its groups and the thumbnails are rebuilt from scratch each time.
    /// </summary>
    private void PopulateList(string? preferredId)
    {
        var query = _search.Text.Trim();
        var category = _category.SelectedItem?.ToString() ?? "All";
        IEnumerable<AverySheetDefinition> items = _all;
        if (!category.Equals("All", StringComparison.OrdinalIgnoreCase))
            items = items.Where(s => string.Equals(s.Category, category, StringComparison.CurrentCultureIgnoreCase));
        if (!string.IsNullOrWhiteSpace(query))
            items = items.Where(s => SearchText(s).Contains(query, StringComparison.CurrentCultureIgnoreCase));

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            _list.Groups.Clear();
            // Thumbnails are cleared along with the items because every pass adds one image per
            // shown sheet under its Id.
            _images.Images.Clear();
            var groups = new Dictionary<string, ListViewGroup>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var sheet in items)
            {
                // Sheets with no category fall into an "Other" group. The dictionary ignores case,
                // so categories that differ only in case share a single group.
                var groupName = string.IsNullOrWhiteSpace(sheet.Category) ? "Other" : sheet.Category;
                if (!groups.TryGetValue(groupName, out var group))
                {
                    group = new ListViewGroup(groupName, groupName);
                    groups[groupName] = group;
                    _list.Groups.Add(group);
                }
                var imageKey = sheet.Id;
                _images.Images.Add(imageKey, RenderThumbnail(sheet));
                var productCode = sheet.ProductCodeDisplay;
                // With a product code, the item shows manufacturer and code on the first line and
                // the name on the second; without one, it shows only the name.
                var item = new ListViewItem(string.IsNullOrWhiteSpace(productCode) ? sheet.Name : $"{sheet.Manufacturer} {productCode}\r\n{sheet.Name}")
                {
                    Tag = sheet,
                    ImageKey = imageKey,
                    Group = group,
                    ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap($"{sheet.DisplayName}\r\n{sheet.LabelWidthInches:0.###} × {sheet.LabelHeightInches:0.###} in • {sheet.LabelsPerPage}/sheet\r\n{sheet.Description}", 72)
                };
                _list.Items.Add(item);
            }
        }
        finally
        {
            _list.EndUpdate();
        }

        ListViewItem? selected = null;
        // The preferred Id is matched ordinally and without regard to case. Otherwise the first
        // item is selected. Selecting raises SelectedIndexChanged and so ShowSelected, while an
        // empty result clears the detail pane directly.
        if (!string.IsNullOrWhiteSpace(preferredId))
            selected = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag is AverySheetDefinition s && string.Equals(s.Id, preferredId, StringComparison.OrdinalIgnoreCase));
        selected ??= _list.Items.Count > 0 ? _list.Items[0] : null;
        if (selected != null)
        {
            selected.Selected = true;
            selected.Focused = true;
            selected.EnsureVisible();
        }
        else ClearDetail();
    }

    /// <summary>
    /// Fills the detail pane from the current sheet and sets the action buttons. Duplicate is open
    /// to administrators for any sheet, built-in ones included. Edit and Delete also require a
    /// non-built-in sheet that has a SourcePath.
    /// </summary>
    private void ShowSelected()
    {
        if (CurrentSheet is not { } sheet)
        {
            ClearDetail();
            return;
        }
        _title.Text = sheet.DisplayName;
        // Notes are appended after a blank line, but only when there are any.
        _description.Text = sheet.Description + (string.IsNullOrWhiteSpace(sheet.Notes) ? string.Empty : "\r\n\r\n" + sheet.Notes);
        _products.Text = "Product codes: " + (string.IsNullOrWhiteSpace(sheet.ProductCodeDisplay) ? "Custom / not specified" : sheet.ProductCodeDisplay);
        _size.Text = $"Label: {sheet.LabelWidthInches:0.###} × {sheet.LabelHeightInches:0.###} in   •   Page: {sheet.PaperName} {sheet.PaperWidthInches:0.##} × {sheet.PaperHeightInches:0.##} in";
        _grid.Text = $"Grid: {sheet.Columns} columns × {sheet.Rows} rows = {sheet.LabelsPerPage} labels/sheet";
        _geometry.Text = $"Margins: left {sheet.LeftMarginInches:0.####}, top {sheet.TopMarginInches:0.####} in   •   Gaps: H {sheet.HorizontalGapInches:0.####}, V {sheet.VerticalGapInches:0.####} in";
        _source.Text = sheet.IsBuiltIn ? "Source: CalteMex built-in / shared override" : "Source: Shared custom catalogue";
        _useButton.Enabled = _selectionMode;
        _duplicateButton.Enabled = CalteMexSession.IsAdministrator;
        _editButton.Enabled = CalteMexSession.IsAdministrator && !sheet.IsBuiltIn && !string.IsNullOrWhiteSpace(sheet.SourcePath);
        _deleteButton.Enabled = CalteMexSession.IsAdministrator && !sheet.IsBuiltIn && !string.IsNullOrWhiteSpace(sheet.SourcePath);
    }

    private void ClearDetail()
    {
        _title.Text = "No matching label sheet";
        _description.Text = string.Empty;
        _products.Text = string.Empty;
        _size.Text = string.Empty;
        _grid.Text = string.Empty;
        _geometry.Text = string.Empty;
        _source.Text = string.Empty;
        _useButton.Enabled = false;
        _duplicateButton.Enabled = false;
        _editButton.Enabled = false;
        _deleteButton.Enabled = false;
    }

    private void UseSelectedSheet()
    {
        if (CurrentSheet is not { } sheet) return;
        // The dialog result is set before Close, so ShowDialog returns OK to the caller.
        SelectedSheet = sheet.Clone();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Seeds the editor with the store's custom default. Only an OK result that carries a
    /// definition triggers a reload, which then selects the saved sheet by Id.
    /// </summary>
    private void CreateCustom()
    {
        if (!CalteMexSession.IsAdministrator) return;
        using var editor = new AverySheetEditorForm(AverySheetCatalogueStore.CreateCustomDefault(), loadAsCopy: false);
        if (editor.ShowDialog(this) == DialogResult.OK && editor.ResultDefinition is { } saved)
            Reload(saved.Id);
    }

    private void DuplicateCustomize()
    {
        if (!CalteMexSession.IsAdministrator || CurrentSheet is not { } sheet) return;
        // loadAsCopy true opens the selected sheet as the basis for a new definition, built-in
        // sheets included.
        using var editor = new AverySheetEditorForm(sheet, loadAsCopy: true);
        if (editor.ShowDialog(this) == DialogResult.OK && editor.ResultDefinition is { } saved)
            Reload(saved.Id);
    }

    private void EditCustom()
    {
        // The pattern checks again what the button state already enforced: only non-built-in
        // sheets reach the editor.
        if (!CalteMexSession.IsAdministrator || CurrentSheet is not { IsBuiltIn: false } sheet) return;
        using var editor = new AverySheetEditorForm(sheet, loadAsCopy: false);
        if (editor.ShowDialog(this) == DialogResult.OK && editor.ResultDefinition is { } saved)
            Reload(saved.Id);
    }

    private void DeleteCustom()
    {
        if (!CalteMexSession.IsAdministrator || CurrentSheet is not { IsBuiltIn: false } sheet) return;
        // Button2 makes No the default, so pressing Enter at the prompt does not delete.
        if (MessageBox.Show(this, $"Delete the shared custom label-sheet definition '{sheet.DisplayName}'?\r\n\r\nExisting specimen records are not changed.", "Delete custom label sheet", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        try
        {
            AverySheetCatalogueStore.DeleteCustom(sheet);
            // The deleted sheet is gone, so the reload passes no preferred Id and falls back to
            // the first item.
            Reload(null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Delete custom label sheet", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenCatalogueFolder()
    {
        if (!CalteMexSession.IsAdministrator) return;
        try
        {
            // The folder is created first so Explorer has something to open. The path is quoted so
            // spaces survive as one argument.
            Directory.CreateDirectory(AverySheetCatalogueStore.CatalogueRoot);
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + AverySheetCatalogueStore.CatalogueRoot + "\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Avery catalogue", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Gives the detail pane a third of the usable width, clamped between 300 and 390 pixels.
    /// Minimums are zeroed first so the new SplitterDistance is not rejected by the old ones.
    /// Example: 1200 available gives 400, clamped to 390, so the splitter sits at 810. With 600
    /// available, a third is 200, raised to 300, and the minimums stay 0 because 600 is below 760.
    /// </summary>
    private static void ConfigureCatalogueSplit(SplitContainer split)
    {
        var available = split.ClientSize.Width - split.SplitterWidth;
        if (available <= 0) return;

        split.Panel1MinSize = 0;
        split.Panel2MinSize = 0;

        var targetDetail = Math.Min(390, Math.Max(300, available / 3));
        split.SplitterDistance = Math.Max(1, available - targetDetail);

        // Minimum panel sizes are restored only when 760 or more pixels are available. Below that,
        // the 420 + 300 minimums would crowd the panes.
        if (available >= 760)
        {
            split.Panel1MinSize = 420;
            split.Panel2MinSize = 300;
        }
    }

    /// <summary>
    /// Joins the searchable fields with spaces, with dimensions formatted to at most three
    /// decimals. A query can therefore match text that runs across neighbouring fields in this
    /// order.
    /// </summary>
    private static string SearchText(AverySheetDefinition sheet)
        => string.Join(" ", sheet.Manufacturer, sheet.Name, sheet.Category, sheet.ProductCodeDisplay, sheet.Description, sheet.PaperName, sheet.LabelWidthInches.ToString("0.###"), sheet.LabelHeightInches.ToString("0.###"), sheet.LabelsPerPage.ToString());

    /// <summary>
    /// Draws the page scaled to fit inside 166 × 117 pixels, centred in the 190 × 145 bitmap, and
    /// swaps width and height for landscape sheets. Example: an 8.5 × 11 in portrait page gives a
    /// scale of min(19.53, 10.64) = 10.64. The page is then about 90.4 × 117 pixels, placed at x ≈
    /// 49.8 and y = 14.
    /// </summary>
    private static Bitmap RenderThumbnail(AverySheetDefinition sheet)
    {
        const int size = 190;
        var bitmap = new Bitmap(size, 145);
        bitmap.SetResolution(96, 96);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(238, 241, 244));
        var pageW = sheet.Landscape ? sheet.PaperHeightInches : sheet.PaperWidthInches;
        var pageH = sheet.Landscape ? sheet.PaperWidthInches : sheet.PaperHeightInches;
        var scale = Math.Min(166f / (float)pageW, 117f / (float)pageH);
        var w = (float)pageW * scale;
        var h = (float)pageH * scale;
        var x = (size - w) / 2f;
        var y = (145 - h) / 2f;
        var page = new RectangleF(x, y, w, h);
        using var pageBrush = new SolidBrush(Color.White);
        using var pagePen = new Pen(Color.DimGray, 1);
        g.FillRectangle(pageBrush, page);
        g.DrawRectangle(pagePen, page.X, page.Y, page.Width, page.Height);

        // Label positions use the same scale as the page. Each cell's origin advances by the label
        // size plus the gap, starting from the left and top margins.
        var left = x + (float)sheet.LeftMarginInches * scale;
        var top = y + (float)sheet.TopMarginInches * scale;
        var lw = (float)sheet.LabelWidthInches * scale;
        var lh = (float)sheet.LabelHeightInches * scale;
        var hGap = (float)sheet.HorizontalGapInches * scale;
        var vGap = (float)sheet.VerticalGapInches * scale;
        using var labelBrush = new SolidBrush(Color.FromArgb(232, 242, 249));
        using var labelPen = new Pen(Color.SteelBlue, .8f);
        for (var row = 0; row < sheet.Rows; row++)
        {
            for (var column = 0; column < sheet.Columns; column++)
            {
                // Width and height are clamped to at least one pixel so very small labels still
                // leave a visible mark.
                var label = new RectangleF(left + column * (lw + hGap), top + row * (lh + vGap), Math.Max(1, lw), Math.Max(1, lh));
                g.FillRectangle(labelBrush, label);
                g.DrawRectangle(labelPen, label.X, label.Y, label.Width, label.Height);
            }
        }
        return bitmap;
    }
}

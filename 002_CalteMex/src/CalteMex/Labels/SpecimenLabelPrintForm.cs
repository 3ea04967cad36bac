/*
 * A modal dialog that loads the selected specimen records, lists the label templates the current
 * edition allows, and prints labels from them. The constructor builds the controls, loads the
 * records, then loads the templates. That order matters, because thumbnails draw the first loaded
 * record when there is one. Selecting a template refreshes the detail text, the start position,
 * the cut-guide option and a first-page preview. The preview, the print preview dialog and the
 * printer all take the same expanded record list from BuildPrintRecords. Each
 * SpecimenLabelPrintDocument built for the preview or for printing is disposed after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Theming;
using CalteMex.UI;

namespace CalteMex.Labels;

/// <summary>Lets the user pick a label template, preview the first page and print labels for the selected specimens.</summary>
public sealed class SpecimenLabelPrintForm : Form
{
    /// <summary>
    /// Help topic shared by the form, its "?" button and the start-position dialog, so F1 and the
    /// button open the same topic.
    /// </summary>
    private const int HelpContextId = 7390;
    /// <summary>
    /// Template selected on first open, and one that UsesLegacyAveryLines treats as legacy-line
    /// content by its Id alone.
    /// </summary>
    private const string DefaultTemplateId = "avery-5267";
    private const string DialogCaption = "Print specimen labels";

    /// <summary>
    /// Template Ids that stay listed when the AdvancedLabels feature is unavailable. Ids are
    /// matched case-insensitively, and every other stored template is filtered out in that case.
    /// </summary>
    private static readonly HashSet<string> FreeLabelTemplateIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "avery-5267",
        "bag-small",
        "bag-archival",
        "easel-classic",
        "easel-blue-information",
        "museum-minimal",
    };

    /// <summary>
    /// Paths as passed in, which may contain duplicates. LoadRecords de-duplicates them
    /// case-insensitively before loading.
    /// </summary>
    private readonly IReadOnlyList<string> _recordPaths;
    private readonly string _collectionName;
    private readonly string _collectionCode;
    private readonly string _institution;
    /// <summary>
    /// Zero-based slot on the first sheet where printing starts. It only counts for Avery sheet
    /// media and is reset to 0 for any other media. It is shown to the user as this value plus one.
    /// </summary>
    private int _startPosition;
    /// <summary>
    /// Bitmap currently shown in _preview. The form owns it and disposes it before each new render
    /// and on Dispose.
    /// </summary>
    private Bitmap? _previewBitmap;
    /// <summary>
    /// Records that loaded without error, one per distinct path, in the order the paths were given.
    /// </summary>
    private readonly List<SpecimenLabelRecordData> _loadedRecords = new();
    private readonly ListView _templateList = new();
    private readonly ImageList _templateImages = new();
    private readonly Label _selectedTemplateName = new();
    private readonly TextBox _descriptionBox = new();
    private readonly Label _mediaLabel = new();
    private readonly Label _sheetLabel = new();
    private readonly Label _selectionLabel = new();
    private readonly NumericUpDown _copiesNumeric = new();
    private readonly CheckBox _cutGuidesCheck = new();
    private readonly Button _startPositionButton = new();
    private readonly Label _startPositionLabel = new();
    private readonly PictureBox _preview = new();
    private readonly Label _warningLabel = new();
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Warning text worked out by LoadRecords. UpdatePreview puts it back after a temporary message
    /// such as an empty selection or a render error.
    /// </summary>
    private string _baseWarningText = string.Empty;

    /// <summary>
    /// Null collection values become empty strings after trimming. Only a null path list throws.
    /// </summary>
    public SpecimenLabelPrintForm(IReadOnlyList<string> recordPaths, string collectionName, string collectionCode, string institution)
    {
        _recordPaths = recordPaths ?? throw new ArgumentNullException(nameof(recordPaths));
        _collectionName = collectionName?.Trim() ?? string.Empty;
        _collectionCode = collectionCode?.Trim() ?? string.Empty;
        _institution = institution?.Trim() ?? string.Empty;

        Text = "CalteMex — Print specimen labels";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(920, 620);
        Size = new Size(1180, 780);
        ShowInTaskbar = false;
        // The constructor's size settings are replaced inside BuildLayout, which sets a larger
        // minimum and starting size.
        HtmlHelpService.SetContext(this, HelpContextId);

        BuildLayout();
        // Records must load before templates, because CreateThumbnail draws the first loaded
        // record when one exists.
        LoadRecords();
        LoadTemplates(DefaultTemplateId);
        ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Child controls are disposed by the base class. The ImageList and ToolTip are components
    /// rather than controls, so they are released here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The PictureBox is detached first so it never holds a bitmap that has already been
            // disposed.
            _preview.Image = null;
            _previewBitmap?.Dispose();
            _previewBitmap = null;
            _templateImages.Dispose();
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The list allows only one selection, so the first selected item is the chosen template. The
    /// result is null when nothing is selected or the Tag is not a template.
    /// </summary>
    private SpecimenLabelTemplate? CurrentTemplate =>
        _templateList.SelectedItems.Count > 0
            ? _templateList.SelectedItems[0].Tag as SpecimenLabelTemplate
            : null;

    /// <summary>
    /// Creates every control and wires its events, but loads no data. Most handlers call
    /// UpdatePreview or UpdateTemplateDetails, which return early while no template is selected.
    /// </summary>
    private void BuildLayout()
    {
        // These values replace the constructor's MinimumSize and Size, so they are the ones the
        // form actually opens with.
        MinimumSize = new Size(1040, 680);
        Size = new Size(1280, 820);

        SplitContainer split = new()
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 7,
            BorderStyle = BorderStyle.None,
            TabStop = false,
        };
        Controls.Add(split);
        // The splitter is first placed once the form is shown, when the client width is final.
        // After that it is recalculated on every resize, but only after the window handle exists.
        Shown += (_, _) => ApplyLayout();
        split.SizeChanged += (_, _) =>
        {
            if (IsHandleCreated)
                ApplyLayout();
        };

        // Left side: template gallery.
        TableLayoutPanel templatePanel = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 3,
        };
        templatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        templatePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        templatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        templatePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        split.Panel1.Controls.Add(templatePanel);

        Panel headerPanel = new() { Dock = DockStyle.Fill };
        headerPanel.Controls.Add(new Label
        {
            Text = "Choose a label template",
            Dock = DockStyle.Top,
            Height = 28,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        });
        headerPanel.Controls.Add(new Label
        {
            Text = "Click a thumbnail to select the style. The page preview updates automatically.",
            Dock = DockStyle.Bottom,
            Height = 27,
            AutoEllipsis = true,
            ForeColor = SystemColors.GrayText,
        });
        templatePanel.Controls.Add(headerPanel, 0, 0);

        // Thumbnails from CreateThumbnail are exactly 210 × 135, so they match this ImageSize and
        // keep their proportions.
        _templateImages.ColorDepth = ColorDepth.Depth32Bit;
        _templateImages.ImageSize = new Size(210, 135);
        _templateImages.TransparentColor = Color.Transparent;

        _templateList.Dock = DockStyle.Fill;
        _templateList.View = View.LargeIcon;
        _templateList.LargeImageList = _templateImages;
        _templateList.MultiSelect = false;
        _templateList.HideSelection = false;
        _templateList.LabelWrap = true;
        _templateList.UseCompatibleStateImageBehavior = false;
        _templateList.ShowItemToolTips = true;
        _templateList.Alignment = ListViewAlignment.Top;
        _templateList.Sorting = SortOrder.None;
        _templateList.ShowGroups = true;
        _templateList.BackColor = Color.FromArgb(245, 247, 249);
        _templateList.BorderStyle = BorderStyle.FixedSingle;
        // Selection changes drive the whole right-hand pane. A change that leaves nothing selected
        // is ignored by UpdateTemplateDetails.
        _templateList.SelectedIndexChanged += (_, _) => UpdateTemplateDetails();
        // Pressing Enter on a selected template opens the full print preview. Marking the key
        // handled stops any further handling of Enter.
        _templateList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && CurrentTemplate != null)
            {
                ShowPrintPreview();
                e.Handled = true;
            }
        };
        _toolTip.SetToolTip(_templateList, ToolTipTextFormatter.Wrap("Click a label thumbnail to select that template.", 72));
        templatePanel.Controls.Add(_templateList, 0, 1);

        FlowLayoutPanel templateButtons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
        };

        // The reload keeps the current template selected when its Id is still present after
        // reloading.
        Button reloadButton = new() { Text = "Reload templates", AutoSize = true };
        reloadButton.Click += (_, _) => LoadTemplates(CurrentTemplate?.Id);
        templateButtons.Controls.Add(reloadButton);

        // The [PRO] marker depends only on ShouldShowEditionIndicator. Whether the action may run
        // is decided when it is clicked, through FeatureUiManager.Execute.
        Button browseButton = new()
        {
            Text = FeatureManager.ShouldShowEditionIndicator(CalteMexFeature.AdvancedLabels)
                ? "Browse Avery catalogue... [PRO]"
                : "Browse Avery catalogue...",
            AutoSize = true,
        };
        _toolTip.SetToolTip(browseButton, ToolTipTextFormatter.Wrap("Search Avery product numbers and select a different pre-cut label-sheet format. Advanced Avery formats are a CalteMex Pro feature.", 72));
        // BrowseCatalogue runs only if FeatureUiManager.Execute allows the AdvancedLabels view
        // operation.
        browseButton.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.AdvancedLabels, BrowseCatalogue, null, EntitlementOperation.View);
        templateButtons.Controls.Add(browseButton);

        // The button is disabled for non-administrators. For administrators, opening the folder is
        // still gated by the AdvancedLabels feature.
        Button folderButton = new()
        {
            Text = FeatureManager.ShouldShowEditionIndicator(CalteMexFeature.AdvancedLabels)
                ? "Open template folder [PRO]"
                : "Open shared template folder",
            AutoSize = true,
            Enabled = CalteMexSession.IsAdministrator,
        };
        // The tooltip text changes with the administrator state, so a disabled button still
        // explains why it is unavailable.
        _toolTip.SetToolTip(folderButton, ToolTipTextFormatter.Wrap(CalteMexSession.IsAdministrator
            ? "Open the shared JSON label-template library. Custom label layouts are a CalteMex Pro feature."
            : "Only a CalteMex administrator can modify shared templates.", 72));
        folderButton.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.AdvancedLabels, OpenTemplateFolder, null, EntitlementOperation.View);
        templateButtons.Controls.Add(folderButton);

        templatePanel.Controls.Add(templateButtons, 0, 2);

        // Right side: details, preview and print options.
        TableLayoutPanel detailsPanel = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 4,
        };
        detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows hold the fixed-height template info, the preview caption, the preview filling the
        // remaining height, and the auto-sized options at the bottom.
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 145f));
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        split.Panel2.Controls.Add(detailsPanel);

        TableLayoutPanel infoPanel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(2, 0, 2, 4),
        };
        infoPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        infoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        infoPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        infoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        infoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));

        _selectedTemplateName.Dock = DockStyle.Fill;
        _selectedTemplateName.AutoEllipsis = true;
        _selectedTemplateName.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _selectedTemplateName.TextAlign = ContentAlignment.MiddleLeft;
        infoPanel.Controls.Add(_selectedTemplateName, 0, 0);

        _descriptionBox.Multiline = true;
        _descriptionBox.ReadOnly = true;
        _descriptionBox.ScrollBars = ScrollBars.Vertical;
        _descriptionBox.Dock = DockStyle.Fill;
        _descriptionBox.BorderStyle = BorderStyle.None;
        _descriptionBox.BackColor = SystemColors.Control;
        _descriptionBox.TabStop = false;
        infoPanel.Controls.Add(_descriptionBox, 0, 1);

        _mediaLabel.Dock = DockStyle.Fill;
        _mediaLabel.AutoEllipsis = true;
        _mediaLabel.ForeColor = SystemColors.GrayText;
        infoPanel.Controls.Add(_mediaLabel, 0, 2);

        _sheetLabel.Dock = DockStyle.Fill;
        _sheetLabel.AutoEllipsis = true;
        _sheetLabel.ForeColor = SystemColors.GrayText;
        infoPanel.Controls.Add(_sheetLabel, 0, 3);

        detailsPanel.Controls.Add(infoPanel, 0, 0);

        Label previewCaption = new()
        {
            Text = "First-page preview — actual layout and proportions",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        detailsPanel.Controls.Add(previewCaption, 0, 1);

        // Zoom mode letterboxes the fixed 760 × 980 preview bitmap inside whatever space the panel
        // gives it.
        _preview.Dock = DockStyle.Fill;
        _preview.SizeMode = PictureBoxSizeMode.Zoom;
        _preview.BackColor = SystemColors.AppWorkspace;
        _preview.BorderStyle = BorderStyle.FixedSingle;
        detailsPanel.Controls.Add(_preview, 0, 2);

        TableLayoutPanel optionsPanel = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(0, 8, 0, 0),
        };
        optionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int row = 0; row < optionsPanel.RowCount; row++)
            optionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailsPanel.Controls.Add(optionsPanel, 0, 3);

        _selectionLabel.AutoSize = true;
        _selectionLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _selectionLabel.Margin = new Padding(0, 0, 0, 6);
        optionsPanel.Controls.Add(_selectionLabel, 0, 0);

        FlowLayoutPanel copiesRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 4),
        };
        copiesRow.Controls.Add(new Label
        {
            Text = "Copies per specimen:",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
        });
        // The copy count ranges from 1 to 100. Each record is repeated this many times in
        // BuildPrintRecords, so changing it re-renders the preview.
        _copiesNumeric.Minimum = 1;
        _copiesNumeric.Maximum = 100;
        _copiesNumeric.Value = 1;
        _copiesNumeric.Width = 70;
        _copiesNumeric.ValueChanged += (_, _) => UpdatePreview();
        copiesRow.Controls.Add(_copiesNumeric);

        _cutGuidesCheck.Text = "Show cut guides (plain paper/cardstock)";
        _cutGuidesCheck.AutoSize = true;
        _cutGuidesCheck.Margin = new Padding(18, 5, 0, 0);
        // The checkbox is enabled only for non-Avery media, but any change to it re-renders the
        // preview.
        _cutGuidesCheck.CheckedChanged += (_, _) => UpdatePreview();
        copiesRow.Controls.Add(_cutGuidesCheck);
        optionsPanel.Controls.Add(copiesRow, 0, 1);

        FlowLayoutPanel startRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 2, 0, 4),
        };
        // The button is enabled only while an Avery sheet template is selected.
        // UpdateTemplateDetails switches it on and off.
        _startPositionButton.Text = "Choose Avery start position...";
        _startPositionButton.AutoSize = true;
        _startPositionButton.Click += (_, _) => ChooseStartPosition();
        startRow.Controls.Add(_startPositionButton);

        _startPositionLabel.AutoSize = true;
        _startPositionLabel.Margin = new Padding(8, 7, 0, 0);
        startRow.Controls.Add(_startPositionLabel);
        optionsPanel.Controls.Add(startRow, 0, 2);

        // A width cap of 700 with auto height makes long load-error lists wrap instead of widening
        // the options panel.
        _warningLabel.AutoSize = true;
        _warningLabel.MaximumSize = new Size(700, 0);
        _warningLabel.Margin = new Padding(0, 3, 0, 6);
        optionsPanel.Controls.Add(_warningLabel, 0, 3);

        FlowLayoutPanel actionRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 2, 0, 0),
        };

        Button previewButton = new() { Text = "Print preview...", AutoSize = true };
        previewButton.Click += (_, _) => ShowPrintPreview();
        actionRow.Controls.Add(previewButton);

        Button printButton = new() { Text = "Print...", AutoSize = true };
        printButton.Click += (_, _) => PrintLabels();
        actionRow.Controls.Add(printButton);

        Button helpButton = new()
        {
            Text = "?",
            Width = 42,
            AutoSize = false,
            TabStop = false,
            AccessibleName = "Print specimen labels help",
        };
        helpButton.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextId);
        HtmlHelpService.SetContext(helpButton, HelpContextId);
        actionRow.Controls.Add(helpButton);

        // The Cancel result together with CancelButton lets the Close button and the Esc key both
        // close the dialog.
        Button closeButton = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        actionRow.Controls.Add(closeButton);
        CancelButton = closeButton;

        optionsPanel.Controls.Add(actionRow, 0, 4);

        // Places the splitter from the current width. At 940 px or more usable width the left pane
        // gets 500 px, limited so that the right pane keeps at least 520 px. Below that, the left
        // pane takes half the width, capped at 500.
        void ApplyLayout()
        {
            int width = split.ClientSize.Width;
            // A width no larger than the splitter bar leaves no room for either panel, which
            // happens before the first real layout.
            if (width <= split.SplitterWidth)
                return;

            int available = width - split.SplitterWidth;
            // Minimums are cleared first so the new SplitterDistance never conflicts with minimums
            // left over from an earlier, wider layout.
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;
            // Example: 800 px available gives a distance of min(500, 400) = 400. The minimums stay
            // at 0, so both panes can keep shrinking.
            if (available < 940)
            {
                split.SplitterDistance = Math.Clamp(Math.Min(500, Math.Max(1, available / 2)), 0, Math.Max(0, available));
                return;
            }

            // Example: 1250 px available gives maxLeft 730, so the distance is 500. At exactly 940
            // px, maxLeft is 420 and the distance becomes 420. Because available is at least 940
            // here, maxLeft is never below the clamp's minimum of 420.
            int maxLeft = available - 520;
            split.SplitterDistance = Math.Clamp(500, 420, maxLeft);
            split.Panel1MinSize = 420;
            split.Panel2MinSize = 520;
        }
    }

    /// <summary>
    /// Loads each distinct path on its own, so one bad record does not stop the others. It sets the
    /// count label and the base warning text.
    /// </summary>
    private void LoadRecords()
    {
        _loadedRecords.Clear();
        List<string> problems = new();
        // Paths that differ only in letter case are loaded once. This keeps a record from being
        // printed twice because it appeared twice in the selection.
        foreach (string path in _recordPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A missing file is reported by file name only and skipped, without throwing.
                if (!File.Exists(path))
                {
                    problems.Add("Missing record: " + Path.GetFileName(path));
                    continue;
                }

                _loadedRecords.Add(SpecimenLabelRecordData.Load(path, _collectionName, _collectionCode, _institution));
            }
            catch (Exception ex)
            {
                problems.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        // Zero loaded records reads "0 specimens selected". Only a count of exactly one uses the
        // singular.
        _selectionLabel.Text = _loadedRecords.Count == 1
            ? "1 specimen selected"
            : $"{_loadedRecords.Count} specimens selected";
        // At most four problems are listed. When any record failed, the advice about printing at
        // actual size is replaced by the error list.
        _baseWarningText = problems.Count == 0
            ? "Print at 100% / Actual Size. Do not use printer-driver Fit or Scale-to-page for Avery sheets."
            : "Some records could not be loaded:\r\n• " + string.Join("\r\n• ", problems.Take(4));
        _warningLabel.Text = _baseWarningText;
    }

    /// <summary>
    /// Rebuilds the gallery from the template store, then selects the template with Id preferId. If
    /// that Id is absent or blank, it selects the first item. Any failure, including a store load
    /// error, is shown in a message box and leaves the list as it was before the failing step.
    /// </summary>
    private void LoadTemplates(string? preferId)
    {
        try
        {
            IReadOnlyList<SpecimenLabelTemplate> templates = SpecimenLabelTemplateStore.LoadAll();
            // Without AdvancedLabels, only the Ids in FreeLabelTemplateIds stay listed. Any other
            // template passed as preferId then falls back to the first item.
            if (!FeatureManager.IsAvailable(CalteMexFeature.AdvancedLabels))
                templates = templates.Where(template => FreeLabelTemplateIds.Contains(template.Id)).ToList();

            _templateList.BeginUpdate();
            try
            {
                _templateList.Items.Clear();
                _templateList.Groups.Clear();
                _templateImages.Images.Clear();
                // Categories are grouped case-insensitively, so "Avery" and "avery" share one
                // group. The group takes the spelling of the first template seen with that
                // category.
                Dictionary<string, ListViewGroup> groups = new(StringComparer.CurrentCultureIgnoreCase);
                foreach (SpecimenLabelTemplate template in templates)
                {
                    // A blank or missing category goes into an "Other" group. Other names are
                    // trimmed so that stray spaces do not create separate groups.
                    string category = string.IsNullOrWhiteSpace(template.Category) ? "Other" : template.Category.Trim();
                    if (!groups.TryGetValue(category, out ListViewGroup? group))
                    {
                        group = new ListViewGroup(category, category);
                        groups.Add(category, group);
                        _templateList.Groups.Add(group);
                    }

                    // Each template gets its own thumbnail, keyed by its Id, which the list item
                    // then references through ImageKey.
                    Bitmap thumbnail = CreateThumbnail(template);
                    _templateImages.Images.Add(template.Id, thumbnail);
                    ListViewItem item = new(template.Name)
                    {
                        Tag = template,
                        ImageKey = template.Id,
                        Group = group,
                        ToolTipText = ToolTipTextFormatter.Wrap(
                            $"{template.Description}\r\n\r\n{DescribeMedia(template.Media)} • {template.LabelWidthInches:0.##} × {template.LabelHeightInches:0.##} in",
                            72),
                    };
                    _templateList.Items.Add(item);
                }
            }
            finally
            {
                _templateList.EndUpdate();
            }

            // Selecting an item fires SelectedIndexChanged, which fills the details pane and
            // renders the preview. No separate refresh call is needed.
            ListViewItem? selected = null;
            if (!string.IsNullOrWhiteSpace(preferId))
            {
                selected = _templateList.Items.Cast<ListViewItem>().FirstOrDefault(item =>
                    item.Tag is SpecimenLabelTemplate template
                    && string.Equals(template.Id, preferId, StringComparison.OrdinalIgnoreCase));
            }

            // The first item is the first template in store order that passed the filter. ListView
            // groups change only how the items are shown, not their order.
            selected ??= _templateList.Items.Count > 0 ? _templateList.Items[0] : null;

            if (selected != null)
            {
                selected.Selected = true;
                selected.Focused = true;
                selected.EnsureVisible();
            }
            else
            {
                // With no templates left, the details pane is cleared by hand, because
                // UpdateTemplateDetails returns early when nothing is selected.
                _selectedTemplateName.Text = "No label templates available";
                _descriptionBox.Text = string.Empty;
                _mediaLabel.Text = string.Empty;
                _sheetLabel.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Label templates", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Draws a 210 × 135 thumbnail with the label centred at its true aspect ratio. It uses the
    /// first loaded specimen when there is one, and otherwise a plain box with the template name.
    /// The caller takes ownership of the returned bitmap.
    /// </summary>
    private Bitmap CreateThumbnail(SpecimenLabelTemplate template)
    {
        Bitmap bitmap = new(210, 135);
        bitmap.SetResolution(96f, 96f);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.FromArgb(238, 241, 244));
        graphics.PageUnit = GraphicsUnit.Pixel;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // The 192 × 117 box leaves a margin of at least 9 px on each side of the 210 × 135 canvas.
        const float maxWidth = 192f;
        const float maxHeight = 117f;
        // Dimensions are floored at 0.01 so that a zero height or zero ratio cannot divide by
        // zero.
        float aspect = (float)(template.LabelWidthInches / Math.Max(0.01, template.LabelHeightInches));
        float width = maxWidth;
        float height = width / Math.Max(0.01f, aspect);
        // Example: a 4 × 2 in label has aspect 2, giving 192 × 96, which fits. A 2 × 3 in label
        // gives a height of 288, so it is scaled to 78 × 117 and centred at left 66, top 9.
        if (height > maxHeight)
        {
            height = maxHeight;
            width = height * aspect;
        }

        float left = (210f - width) / 2f;
        float top = (135f - height) / 2f;
        RectangleF bounds = new(left, top, Math.Max(1f, width), Math.Max(1f, height));

        // Only the first loaded record is used, so every thumbnail shows the same specimen in each
        // template's style.
        SpecimenLabelRecordData? sample = _loadedRecords.FirstOrDefault();
        if (sample != null)
        {
            SpecimenLabelRenderer.DrawLabel(graphics, bounds, template, sample, false);
            return bitmap;
        }

        // With no records, the template's own colours are used. White and black are the fallbacks
        // when ParseColor cannot use the stored value.
        Color background = SpecimenLabelRenderer.ParseColor(template.BackgroundColor, Color.White);
        Color border = SpecimenLabelRenderer.ParseColor(template.BorderColor, Color.Black);
        using SolidBrush backgroundBrush = new(background);
        using Pen borderPen = new(border, 1f);
        graphics.FillRectangle(backgroundBrush, bounds);
        graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width, bounds.Height);

        using Font font = new("Segoe UI", 8f, FontStyle.Bold);
        using SolidBrush textBrush = new(SystemColors.ControlText);
        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
        };
        graphics.DrawString(template.Name, font, textBrush, bounds, format);
        return bitmap;
    }

    /// <summary>
    /// Shows the selected template's details and adapts the start-position and cut-guide controls
    /// to its media before rendering the preview. Nothing happens when no template is selected.
    /// </summary>
    private void UpdateTemplateDetails()
    {
        SpecimenLabelTemplate? template = CurrentTemplate;
        if (template == null)
            return;

        _selectedTemplateName.Text = template.Name;
        _descriptionBox.Text = template.Description;
        _mediaLabel.Text = "Media: " + DescribeMedia(template.Media);
        _sheetLabel.Text = $"Label: {template.LabelWidthInches:0.##} × {template.LabelHeightInches:0.##} in   "
                           + $"Sheet: {template.PaperName}, {template.Columns} × {template.Rows} ({template.LabelsPerPage}/page)";

        // Start positions apply only to pre-cut Avery sheets. Cut guides apply only to plain paper
        // and cardstock, so the two controls are never both enabled.
        bool isAverySheet = template.Media == SpecimenLabelMedia.AverySheet;
        _startPositionButton.Enabled = isAverySheet;
        // The start slot carries over between Avery templates but is clamped to the new sheet.
        // Example: slot 40 on an 80-label sheet becomes 29 on a 30-label sheet and shows as
        // "Start: 30".
        _startPosition = isAverySheet ? Math.Min(_startPosition, template.LabelsPerPage - 1) : 0;
        _cutGuidesCheck.Enabled = !isAverySheet;
        // Switching template resets the cut-guide choice to that template's default, discarding
        // any manual change.
        _cutGuidesCheck.Checked = !isAverySheet && template.ShowCutGuidesDefault;
        UpdateStartPositionLabel();
        UpdatePreview();
    }

    /// <summary>
    /// Lets the user choose the first unused label on a partly used Avery sheet. Non-Avery
    /// templates are ignored. Cancelling either dialog keeps the old position, but the label and
    /// preview are refreshed anyway.
    /// </summary>
    private void ChooseStartPosition()
    {
        SpecimenLabelTemplate? template = CurrentTemplate;
        if (template == null || template.Media != SpecimenLabelMedia.AverySheet)
            return;

        // Only 4 × 20 sheets with 80 labels use Form2. Its SelectedIndex is clamped to 0..79
        // before being stored.
        if (template.Columns == 4 && template.Rows == 20 && template.LabelsPerPage == 80)
        {
            using Form2 sheetChooser = new();
            if (sheetChooser.ShowDialog(this) == DialogResult.OK)
                _startPosition = Math.Max(0, Math.Min(template.LabelsPerPage - 1, sheetChooser.SelectedIndex));
        }
        else
        {
            using Form chooser = new()
            {
                Text = "First label position",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(300, 115),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
            };

            // The dialog counts from 1 while the stored value counts from 0. UpdateTemplateDetails
            // keeps _startPosition below LabelsPerPage, so the initial value is within range.
            NumericUpDown positionNumeric = new()
            {
                Minimum = 1,
                Maximum = template.LabelsPerPage,
                Value = _startPosition + 1,
                Location = new Point(155, 18),
                Width = 110,
            };
            chooser.Controls.Add(new Label
            {
                Text = "First unused label:",
                AutoSize = true,
                Location = new Point(18, 22),
            });
            chooser.Controls.Add(positionNumeric);

            Button okButton = new() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, 65), Width = 75 };
            Button cancelButton = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 65), Width = 75 };
            Button helpButton = new()
            {
                Text = "?",
                Location = new Point(18, 65),
                Width = 42,
                Height = 27,
                TabStop = false,
                AccessibleName = "Avery start position help",
            };
            // The help button and F1 in this dialog both open the same topic as the main form.
            helpButton.Click += (_, _) => HtmlHelpService.ShowContext(chooser, HelpContextId);
            HtmlHelpService.SetContext(chooser, HelpContextId);
            HtmlHelpService.SetContext(helpButton, HelpContextId);
            chooser.Controls.Add(helpButton);
            chooser.Controls.Add(okButton);
            chooser.Controls.Add(cancelButton);
            chooser.AcceptButton = okButton;
            chooser.CancelButton = cancelButton;

            // Example: entering 5 stores 4, which prints from the fifth slot and shows "Start: 5".
            if (chooser.ShowDialog(this) == DialogResult.OK)
                _startPosition = (int)positionNumeric.Value - 1;
        }

        UpdateStartPositionLabel();
        UpdatePreview();
    }

    /// <summary>
    /// The label is shown only for Avery sheet templates, and is empty otherwise or when nothing is
    /// selected.
    /// </summary>
    private void UpdateStartPositionLabel()
    {
        SpecimenLabelTemplate? template = CurrentTemplate;
        _startPositionLabel.Text = template?.Media == SpecimenLabelMedia.AverySheet
            ? $"Start: {_startPosition + 1}"
            : "";
    }

    /// <summary>
    /// Builds the exact label sequence to print. Legacy Avery-line templates skip records whose
    /// five Avery lines are all blank. Each remaining record is repeated by the copy count, with
    /// all of a record's copies kept next to each other.
    /// </summary>
    private IReadOnlyList<SpecimenLabelRecordData> BuildPrintRecords()
    {
        SpecimenLabelTemplate? template = CurrentTemplate;
        if (template == null)
            return Array.Empty<SpecimenLabelRecordData>();

        IEnumerable<SpecimenLabelRecordData> records = _loadedRecords;
        // Filtering happens before copies are added, so a skipped record produces no labels at
        // all.
        if (UsesLegacyAveryLines(template))
            records = records.Where(HasAnyAveryLine);

        // Example: records A, B and C with 2 copies give A, A, B, B, C, C, which is six labels.
        // The same record instance is added for each copy.
        int copies = (int)_copiesNumeric.Value;
        List<SpecimenLabelRecordData> result = new();
        foreach (SpecimenLabelRecordData record in records)
        {
            for (int copy = 0; copy < copies; copy++)
                result.Add(record);
        }

        return result;
    }

    /// <summary>
    /// True when at least one of the fields AveryLine1 to AveryLine5 has non-blank text.
    /// </summary>
    private static bool HasAnyAveryLine(SpecimenLabelRecordData record) =>
        Enumerable.Range(1, 5).Any(line => !string.IsNullOrWhiteSpace(record[$"AveryLine{line}"]));

    /// <summary>
    /// Re-renders the first page and updates the label and page counts. When there is nothing to
    /// print, it replaces the warning with an explanation and leaves the preview blank.
    /// </summary>
    private void UpdatePreview()
    {
        SpecimenLabelTemplate? template = CurrentTemplate;
        if (template == null)
            return;

        IReadOnlyList<SpecimenLabelRecordData> records = BuildPrintRecords();
        // The old bitmap is detached and disposed before rendering, so a failed or empty render
        // leaves the preview blank instead of showing a stale page.
        _preview.Image = null;
        _previewBitmap?.Dispose();
        _previewBitmap = null;

        // In this branch the selection label keeps its previous text, and only the warning
        // explains why nothing is shown.
        if (records.Count == 0)
        {
            _warningLabel.Text = UsesLegacyAveryLines(template)
                ? "None of the selected specimens has configured Avery label lines. Choose an automatic Avery style or complete the Label Avery 5267 section."
                : "No printable specimen records are available.";
            _preview.Invalidate();
            return;
        }

        // The document here is for the preview only and is disposed right after the bitmap is
        // taken. Printing builds its own document in TryCreateDocument.
        try
        {
            using SpecimenLabelPrintDocument document = new(records, template, _startPosition, _cutGuidesCheck.Checked);
            _previewBitmap = document.RenderFirstPagePreview(760, 980);
            _preview.Image = _previewBitmap;

            // The first page loses the slots before the start position, but only for Avery sheets.
            // The result is floored at 0.
            int firstPageCapacity = Math.Max(0, template.LabelsPerPage - (template.Media == SpecimenLabelMedia.AverySheet ? _startPosition : 0));
            // Example: 80 labels per page starting at slot 10 leaves 70 on page one. For 150
            // labels that gives 1 + ceil(80 / 80) = 2 pages, and for 151 labels it gives 3.
            int pages = records.Count <= firstPageCapacity
                ? 1
                : 1 + (int)Math.Ceiling((double)(records.Count - firstPageCapacity) / template.LabelsPerPage);
            _selectionLabel.Text = $"{_loadedRecords.Count} selected • {records.Count} labels • {pages} page{(pages == 1 ? "" : "s")}";
            // A successful render replaces any earlier empty-selection or error message with the
            // base warning.
            _warningLabel.Text = _baseWarningText;
        }
        catch (Exception ex)
        {
            // A render failure keeps the form open and shows the error inline. The preview stays
            // blank because the old bitmap was already released.
            _warningLabel.Text = "Preview could not be generated: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the standard print preview dialog for the complete job. The document is disposed when
    /// the dialog closes, and any error is shown in a message box.
    /// </summary>
    private void ShowPrintPreview()
    {
        // TryCreateDocument has already told the user why it returned nothing, so this method just
        // returns quietly.
        if (!TryCreateDocument(out SpecimenLabelPrintDocument? document) || document == null)
            return;

        try
        {
            // The using block makes sure the document is disposed on every exit, including when
            // the dialog throws.
            using (document)
            {
                using PrintPreviewDialog previewDialog = new()
                {
                    Document = document.Document,
                    Width = 1100,
                    Height = 800,
                    StartPosition = FormStartPosition.CenterParent,
                    Text = "CalteMex — Specimen label print preview",
                };
                previewDialog.PrintPreviewControl.Zoom = 0.9;
                previewDialog.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, DialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Prints the complete job through the system print dialog. Page-range, selection and
    /// current-page options are turned off, so every page is always printed.
    /// </summary>
    private void PrintLabels()
    {
        if (!TryCreateDocument(out SpecimenLabelPrintDocument? document) || document == null)
            return;

        try
        {
            using (document)
            {
                using PrintDialog printDialog = new()
                {
                    Document = document.Document,
                    UseEXDialog = true,
                    AllowCurrentPage = false,
                    AllowSelection = false,
                    AllowSomePages = false,
                };
                // Cancelling the print dialog returns without printing. The using block still
                // disposes the document.
                if (printDialog.ShowDialog(this) != DialogResult.OK)
                    return;

                document.Document.Print();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, DialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows a message and returns false when no template is selected or there are no labels to
    /// print. On success the caller owns the new document and must dispose it.
    /// </summary>
    private bool TryCreateDocument(out SpecimenLabelPrintDocument? document)
    {
        document = null;
        SpecimenLabelTemplate? template = CurrentTemplate;
        if (template == null)
        {
            MessageBox.Show(this, "Select a label template first.", DialogCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        IReadOnlyList<SpecimenLabelRecordData> records = BuildPrintRecords();
        if (records.Count == 0)
        {
            MessageBox.Show(
                this,
                UsesLegacyAveryLines(template)
                    ? "The selected specimens do not contain printable Avery label lines. Choose an automatic Avery style or complete the Label Avery 5267 section."
                    : "No printable specimen records are available.",
                DialogCaption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        // The document gets the same records, start position and cut-guide setting as the
        // on-screen preview, so both show the same layout.
        document = new SpecimenLabelPrintDocument(records, template, _startPosition, _cutGuidesCheck.Checked);
        return true;
    }

    /// <summary>
    /// Lets the user pick an Avery sheet format, builds a template from it and reloads the gallery,
    /// asking for that template's Id. If the reloaded store has no template with that Id, the first
    /// template is selected instead.
    /// </summary>
    private void BrowseCatalogue()
    {
        // The current sheet Id is passed to the catalogue, which may be null when nothing is
        // selected or the template has no sheet.
        string? currentSheetId = CurrentTemplate?.SheetDefinitionId;
        using AverySheetCatalogueForm catalogue = new(true, currentSheetId);
        if (catalogue.ShowDialog(this) != DialogResult.OK)
            return;

        AverySheetDefinition? sheet = catalogue.SelectedSheet;
        if (sheet == null)
            return;

        // Only the new template's Id is used here. The selection is found by that Id among the
        // templates loaded from the store.
        SpecimenLabelTemplate template = AverySheetTemplateFactory.Create(sheet);
        LoadTemplates(template.Id);
    }

    /// <summary>
    /// Legacy content is chosen either by the "LegacyAveryLines" content profile or by the default
    /// Avery 5267 Id, with both compared case-insensitively.
    /// </summary>
    private static bool UsesLegacyAveryLines(SpecimenLabelTemplate template) =>
        string.Equals(template.ContentProfile, "LegacyAveryLines", StringComparison.OrdinalIgnoreCase)
        || string.Equals(template.Id, DefaultTemplateId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the shared template folder in Explorer. Any failure, including a failure to create the
    /// folder, is shown in a message box.
    /// </summary>
    private void OpenTemplateFolder()
    {
        try
        {
            // The folder is created first, so Explorer opens the template root even before any
            // templates exist there.
            Directory.CreateDirectory(SpecimenLabelTemplateStore.TemplateRoot);
            // The path is quoted so that folders with spaces reach Explorer as a single argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + SpecimenLabelTemplateStore.TemplateRoot + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Label templates", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Any media value other than Cardstock or AverySheet is described as plain paper.
    /// </summary>
    private static string DescribeMedia(SpecimenLabelMedia media) => media switch
    {
        SpecimenLabelMedia.Cardstock => "Plain cardstock / cut-out display card",
        SpecimenLabelMedia.AverySheet => "Pre-cut Avery / adhesive sheet",
        _ => "Plain paper / cut-out label",
    };
}

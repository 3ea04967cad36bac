/*
 * Presents a picker window of Word export templates, with a thumbnail list on the left and a
 * larger preview with details on the right. The constructor asks the selection helper for the
 * file-based items and can put built-in catalogue entries in front of them. It then builds the
 * controls, fills the list and selects the first entry. Each selection change rebuilds the
 * right-hand preview and clears any earlier result. Only an explicit acceptance writes
 * SelectedTemplatePath and SelectedTemplateKind and closes with DialogResult.OK. Preview images
 * come from preview files or bundled assets, or are drawn as placeholders when those cannot be
 * loaded.
 */
using System.Drawing.Drawing2D;

namespace CalteMex.WordExport;

public sealed class WordTemplateSelectionForm : Form
{
    /// <summary>
    /// Built once in the constructor, in display order; each list item's Tag points back to one of
    /// these entries.
    /// </summary>
    private readonly IReadOnlyList<WordTemplateSelectionItem> _items;
    private readonly ListView _templateList = new();
    private readonly ImageList _thumbnailImages = new();
    private readonly PictureBox _selectedPreview = new();
    private readonly Label _selectedTemplateName = new();
    private readonly Label _selectedTemplateDetails = new();
    private readonly Button _btnOk = new();
    private readonly Button _btnCancel = new();
    private readonly Button _btnHelp = new();
    /// <summary>
    /// The full-size image currently shown in the preview box; the form owns it and disposes it
    /// whenever the selection changes and again in Dispose.
    /// </summary>
    private Image? _selectedPreviewImage;

    /// <summary>
    /// Null until a selection is accepted, and reset to null on each selection change; for the
    /// built-in catalogue entries it is an empty string, so callers need SelectedTemplateKind to
    /// tell them apart.
    /// </summary>
    public string? SelectedTemplatePath { get; private set; }

    /// <summary>
    /// Reset to FileTemplate on each selection change, so it is only meaningful after the dialog
    /// closes with OK.
    /// </summary>
    public WordTemplateSelectionKind SelectedTemplateKind { get; private set; }

    public WordTemplateSelectionForm(
        IEnumerable<string> templatePaths,
        string templatesRoot,
        bool includeCompositeImagesTemplate = false,
        bool includeRenderedCatalogueTemplate = false)
    {
        // Both arguments are checked before any work is done; a blank or whitespace templatesRoot
        // counts as missing.
        if (templatePaths is null)
            throw new ArgumentNullException(nameof(templatePaths));

        if (string.IsNullOrWhiteSpace(templatesRoot))
            throw new ArgumentNullException(nameof(templatesRoot));

        // Show the wait cursor while the templates are prepared and their
        // previews generated.
        UseWaitCursor = true;
        try
        {
            // Passes largePreview: false to the helper; ToList materializes the result so built-in
            // entries can be inserted at its front.
            var items = WordTemplateSelectionHelper
                .PrepareSelectionItems(templatePaths, templatesRoot, largePreview: false)
                .ToList();

            // Built-in entries have no template or preview path. Because each is inserted at index
            // 0, enabling both gives the order rendered catalogue, editable catalogue, then the
            // file templates.
            if (includeCompositeImagesTemplate)
            {
                items.Insert(
                    0,
                    new WordTemplateSelectionItem(
                        string.Empty,
                        "Editable Specimen Images Catalogue",
                        string.Empty,
                        false,
                        false,
                        "Built-in editable table catalogue — one Word document for up to 64 selected specimens",
                        WordTemplateSelectionKind.CompositeImages));
            }

            if (includeRenderedCatalogueTemplate)
            {
                // The display name gains a PRO suffix only when the feature manager reports that
                // the edition indicator should be shown for this feature.
                items.Insert(
                    0,
                    new WordTemplateSelectionItem(
                        string.Empty,
                        CalteMex.Licensing.FeatureManager.ShouldShowEditionIndicator(
                            CalteMex.Licensing.CalteMexFeature.RenderedWordCatalogue)
                            ? "Specimen Images Catalogue (Word)   [PRO]"
                            : "Specimen Images Catalogue (Word)",
                        string.Empty,
                        false,
                        false,
                        "Pro feature — same paginated 8.5 x 11 layout as Create Specimen Images Catalogue, "
                            + "one rendered catalogue page per Word page",
                        WordTemplateSelectionKind.RenderedCatalogue));
            }

            _items = items;
        }
        finally
        {
            // The finally block restores the cursor even if preparing items throws, in which case
            // the exception leaves the constructor and no controls are built.
            UseWaitCursor = false;
        }

        Text = "Select Word template";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = true;
        ShowInTaskbar = false;
        Width = 1080;
        Height = 700;
        MinimumSize = new Size(860, 560);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Registers the help topic for the whole window; the help button in BuildUi uses the same
        // topic.
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.SelectingAWordTemplate);

        // BuildUi must run before PopulateTemplates, because populating reads the thumbnail size
        // that BuildUi sets on the image list.
        BuildUi(templatesRoot);
        PopulateTemplates();

        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        // Selecting the first item raises SelectedIndexChanged, which fills the preview and
        // enables the OK button; with no items the OK button stays disabled.
        if (_templateList.Items.Count > 0)
        {
            _templateList.Items[0].Selected = true;
            _templateList.Items[0].Focused = true;
            _templateList.EnsureVisible(0);
        }
    }

    /// <summary>
    /// The preview image and the image list are not in the Controls collection, so they are
    /// released here; the base call disposes the child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _selectedPreviewImage?.Dispose();
            _thumbnailImages.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds three docked regions: a header, a splitter holding the list and the preview, and a
    /// bottom button bar. The splitter layout waits for the Shown event, when real sizes are known.
    /// </summary>
    private void BuildUi(string templatesRoot)
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 70,
            Padding = new Padding(14, 12, 14, 8)
        };

        var instruction = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            AutoEllipsis = true,
            Text = "Select the Word template to use for export:",
            Font = new Font("Segoe UI", 11.0f, FontStyle.Bold)
        };


        var hint = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = SystemColors.GrayText,
            Text = $"Preview folder: {WordTemplateSelectionHelper.GetPreviewFolder(templatesRoot)}"
        };


        // WinForms docks controls from the last added to the first, so instruction, added second,
        // takes the top strip and hint fills what remains.
        header.Controls.Add(hint);
        header.Controls.Add(instruction);

        _thumbnailImages.ColorDepth = ColorDepth.Depth32Bit;
        // Every thumbnail is rendered at this 180 by 220 size; PopulateTemplates reads it back
        // when creating thumbnails.
        _thumbnailImages.ImageSize = new Size(180, 220);
        _thumbnailImages.TransparentColor = Color.Transparent;

        _templateList.Dock = DockStyle.Fill;
        _templateList.View = View.LargeIcon;
        _templateList.LargeImageList = _thumbnailImages;
        _templateList.MultiSelect = false;
        _templateList.HideSelection = false;
        _templateList.LabelWrap = true;
        _templateList.UseCompatibleStateImageBehavior = false;
        _templateList.ShowItemToolTips = true;
        _templateList.Alignment = ListViewAlignment.Top;
        _templateList.Sorting = SortOrder.None;
        _templateList.BackColor = Color.FromArgb(245, 247, 249);
        _templateList.BorderStyle = BorderStyle.FixedSingle;
        // Every selection change, including deselection, rebuilds the right-hand preview.
        _templateList.SelectedIndexChanged += (_, _) => UpdateSelectedPreview();
        _templateList.DoubleClick += (_, _) => AcceptSelection();
        // Enter accepts the selection directly from the list; marking it handled stops further
        // processing of the key.
        _templateList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                AcceptSelection();
                e.Handled = true;
            }
        };

        var listPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 6, 6, 12)
        };
        listPanel.Controls.Add(_templateList);

        var previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 6, 12, 12)
        };

        var previewFrame = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
            BackColor = Color.FromArgb(224, 228, 232)
        };
        _selectedPreview.Dock = DockStyle.Fill;
        _selectedPreview.BackColor = Color.White;
        _selectedPreview.SizeMode = PictureBoxSizeMode.Zoom;
        previewFrame.Controls.Add(_selectedPreview);

        var previewText = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 112,
            Padding = new Padding(4, 8, 4, 4)
        };

        _selectedTemplateName.Dock = DockStyle.Top;
        _selectedTemplateName.Height = 34;
        _selectedTemplateName.AutoEllipsis = true;
        _selectedTemplateName.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);

        _selectedTemplateDetails.Dock = DockStyle.Fill;
        _selectedTemplateDetails.AutoEllipsis = true;
        _selectedTemplateDetails.ForeColor = SystemColors.GrayText;

        previewText.Controls.Add(_selectedTemplateDetails);
        previewText.Controls.Add(_selectedTemplateName);

        // previewText docks to the bottom first because it was added last; previewFrame then fills
        // the space above it.
        previewPanel.Controls.Add(previewFrame);
        previewPanel.Controls.Add(previewText);

        var contentSplitter = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            BorderStyle = BorderStyle.None,
            SplitterWidth = 7,
            IsSplitterFixed = false,
            TabStop = false
        };

        // Minimum sizes start at zero so the splitter accepts any distance before the form has its
        // real width; ApplySplitterLayout sets the real minimums later.
        contentSplitter.Panel1MinSize = 0;
        contentSplitter.Panel2MinSize = 0;
        contentSplitter.Panel1.Controls.Add(listPanel);
        contentSplitter.Panel2.Controls.Add(previewPanel);

        // Local state shared by the closures below: the first flag blocks re-entry during a layout
        // pass, and the second keeps SizeChanged from laying out before the first Shown pass.
        bool applyingSplitterLayout = false;
        bool initialSplitterDistanceApplied = false;

        // Fits the splitter to the current width. It computes minimum widths for both panels,
        // scales them down when 660 pixels do not fit, then clamps the splitter distance between
        // them. With preferPreviewLarger the distance is set to 62 percent of the width; otherwise
        // the current distance is kept and only clamped.
        void ApplySplitterLayout(bool preferPreviewLarger)
        {
            if (applyingSplitterLayout || contentSplitter.IsDisposed)
                return;

            int clientWidth = contentSplitter.ClientSize.Width;
            int splitterCellWidth = Math.Max(1, contentSplitter.SplitterWidth);
            // availableWidth excludes the splitter bar itself, which is counted as at least one
            // pixel wide.
            int availableWidth = clientWidth - splitterCellWidth;

            if (availableWidth <= 1)
                return;

            applyingSplitterLayout = true;
            try
            {
                const int desiredIconPreviewMinWidth = 360;
                const int desiredSelectedPreviewMinWidth = 300;

                // Minimums are cleared before the distance is set, so the new distance is not
                // checked against limits left over from an earlier width.
                contentSplitter.Panel1MinSize = 0;
                contentSplitter.Panel2MinSize = 0;

                int iconMin;
                int previewMin;

                if (availableWidth >= desiredIconPreviewMinWidth + desiredSelectedPreviewMinWidth)
                {
                    iconMin = desiredIconPreviewMinWidth;
                    previewMin = desiredSelectedPreviewMinWidth;
                }
                else
                {
                    // Example: availableWidth 500 gives a scale of 500/660, about 0.758, so
                    // iconMin = floor(272.7) = 272 and previewMin = floor(227.3) = 227, totalling
                    // 499, and the loop below is not entered.
                    double scale = availableWidth / (double)(desiredIconPreviewMinWidth + desiredSelectedPreviewMinWidth);
                    iconMin = Math.Max(0, (int)Math.Floor(desiredIconPreviewMinWidth * scale));
                    previewMin = Math.Max(0, (int)Math.Floor(desiredSelectedPreviewMinWidth * scale));

                    // Takes one pixel at a time from the larger minimum until the two minimums add
                    // up to less than availableWidth, stopping if both reach zero.
                    while (iconMin + previewMin >= availableWidth)
                    {
                        if (iconMin >= previewMin && iconMin > 0)
                            iconMin--;
                        else if (previewMin > 0)
                            previewMin--;
                        else
                            break;
                    }
                }

                int minimumSplitterDistance = iconMin;
                // The upper bound is never below the lower one, so the clamp below always has a
                // valid range.
                int maximumSplitterDistance = Math.Max(minimumSplitterDistance, availableWidth - previewMin);

                // Example: clientWidth 1000 and a 7-pixel splitter give availableWidth 993,
                // minimums 360 and 300, a desired distance of round(615.66) = 616 and a maximum of
                // 693, so the splitter lands at 616.
                int desiredDistance = preferPreviewLarger
                    ? (int)Math.Round(availableWidth * 0.62)
                    : contentSplitter.SplitterDistance;

                int clampedDistance = Math.Max(
                    minimumSplitterDistance,
                    Math.Min(desiredDistance, maximumSplitterDistance));

                // The distance is set before the minimums, so the minimums are applied to a
                // distance that already satisfies them.
                contentSplitter.SplitterDistance = clampedDistance;
                contentSplitter.Panel1MinSize = iconMin;
                contentSplitter.Panel2MinSize = previewMin;
            }
            finally
            {
                applyingSplitterLayout = false;
            }
        }

        // Resizes before the first Shown pass are ignored; after it, each resize keeps the user's
        // distance, clamped to the new limits.
        contentSplitter.SizeChanged += (_, _) =>
        {
            if (!initialSplitterDistanceApplied)
                return;

            ApplySplitterLayout(false);
        };

        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(12, 10, 12, 10)
        };

        _btnOk.Text = "Use template";
        _btnOk.Width = 120;
        _btnOk.Height = 32;
        // Disabled until something is selected; UpdateSelectedPreview toggles it.
        _btnOk.Enabled = false;
        _btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnOk.Click += (_, _) => AcceptSelection();

        _btnCancel.Text = "Cancel";
        _btnCancel.Width = 100;
        _btnCancel.Height = 32;
        // Cancel closes through its DialogResult without calling AcceptSelection, leaving
        // SelectedTemplatePath null.
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _btnHelp.Text = "?";
        _btnHelp.Width = 42;
        _btnHelp.Height = 32;
        _btnHelp.TabStop = false;
        _btnHelp.AccessibleName = "Word template selection help";
        _btnHelp.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _btnHelp.Click += (_, _) => CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.SelectingAWordTemplate);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_btnHelp, CalteMex.Help.WinForms.HelpContextIds.SelectingAWordTemplate);

        // The bottom bar positions its buttons by hand on each resize and once more after Shown.
        bottomPanel.Resize += (_, _) => PositionBottomButtons(bottomPanel);
        bottomPanel.Controls.Add(_btnOk);
        bottomPanel.Controls.Add(_btnCancel);
        bottomPanel.Controls.Add(_btnHelp);

        // The fill control is added first and the header last, so the header and bottom bar dock
        // at the edges and the splitter fills the rest.
        Controls.Add(contentSplitter);
        Controls.Add(bottomPanel);
        Controls.Add(header);

        // On first display the splitter gets its preferred split; later SizeChanged events can
        // only clamp it.
        Shown += (_, _) =>
        {
            ApplySplitterLayout(true);
            initialSplitterDistanceApplied = true;
            PositionBottomButtons(bottomPanel);
        };
    }

    /// <summary>
    /// Adds one list item for each entry in _items, in order, paired with a thumbnail keyed by its
    /// index, such as template_0 for the first. BeginUpdate and EndUpdate suspend repainting during
    /// the loop, and the finally block runs EndUpdate even if a thumbnail fails.
    /// </summary>
    private void PopulateTemplates()
    {
        _templateList.BeginUpdate();

        try
        {
            int index = 0;

            foreach (var item in _items)
            {
                // Both the full preview and the thumbnail are disposed at the end of each
                // iteration, so the image list receives a new Bitmap made from the thumbnail.
                using var preview = CreatePreviewImage(item);
                using var thumbnail = WordTemplateSelectionHelper.CreateContainedThumbnail(preview, _thumbnailImages.ImageSize, 7);

                string imageKey = $"template_{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                _thumbnailImages.Images.Add(imageKey, new Bitmap(thumbnail));


                // The Tag links the view item back to its selection item; the tooltip includes the
                // file name only for file templates and goes through the tooltip formatter with
                // 72.
                var viewItem = new ListViewItem(item.DisplayName, imageKey)
                {
                    Tag = item,
                    ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(
                        item.SelectionKind == WordTemplateSelectionKind.FileTemplate
                            ? Path.GetFileName(item.TemplatePath) + Environment.NewLine + item.PreviewMessage
                            : item.PreviewMessage,
                        72)
                };

                _templateList.Items.Add(viewItem);
                index++;
            }
        }
        finally
        {
            _templateList.EndUpdate();
        }
    }

    /// <summary>
    /// Returns a new image that the caller must dispose. Built-in entries get the catalogue image.
    /// File templates load their preview file; if it is missing, blank or fails to load, a 640 by
    /// 820 white page with the display name centred is drawn instead.
    /// </summary>
    private static Image CreatePreviewImage(WordTemplateSelectionItem item)
    {
        if (item.SelectionKind == WordTemplateSelectionKind.CompositeImages
            || item.SelectionKind == WordTemplateSelectionKind.RenderedCatalogue)
        {
            return CreateCataloguePreviewImage(
                item.SelectionKind == WordTemplateSelectionKind.CompositeImages);
        }

        if (!string.IsNullOrWhiteSpace(item.PreviewPath) && File.Exists(item.PreviewPath))
        {
            // Any load exception is caught, and control falls through to the drawn placeholder.
            try
            {
                return WordTemplateSelectionHelper.LoadImageWithoutLock(item.PreviewPath);
            }
            catch
            {
            }
        }

        Bitmap bitmap = new(640, 820);

        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);

        using Font font = new("Segoe UI", 22.0f, FontStyle.Bold, GraphicsUnit.Point);
        using Brush brush = new SolidBrush(Color.FromArgb(55, 60, 65));
        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisWord
        };

        // The text rectangle leaves a 35-pixel margin, and long names are trimmed at a word with
        // an ellipsis.
        graphics.DrawString(item.DisplayName, font, brush, new RectangleF(35, 35, 570, 750), format);
        return bitmap;
    }

    /// <summary>
    /// Tries each candidate asset path in order and returns the first that loads; Distinct drops a
    /// repeated path when the base directory and startup path are the same. The editable flag
    /// matters only for the drawn fallback, since both built-in kinds share the same asset.
    /// </summary>
    private static Image CreateCataloguePreviewImage(bool editable)
    {
        foreach (string path in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "SpecimenImagesCataloguePreview.png"),
            Path.Combine(Application.StartupPath, "Assets", "SpecimenImagesCataloguePreview.png"),
            Path.Combine(AppContext.BaseDirectory, "SpecimenImagesCataloguePreview.png")
        }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(path))
            {
                try
                {
                    return WordTemplateSelectionHelper.LoadImageWithoutLock(path);
                }
                catch
                {
                }
            }
        }

        return CreateFallbackCataloguePreviewImage(editable);
    }

    /// <summary>
    /// Draws a 900 by 700 mock catalogue page: a title and a grid of six placeholder cells in three
    /// columns and two rows, each captioned for the editable or the rendered kind.
    /// </summary>
    private static Image CreateFallbackCataloguePreviewImage(bool editable)
    {
        Bitmap bitmap = new(900, 700);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.SmoothingMode = SmoothingMode.HighQuality;

        using Font titleFont = new("Segoe UI", 26.0f, FontStyle.Bold, GraphicsUnit.Point);
        using Font labelFont = new("Segoe UI", 13.0f, FontStyle.Bold, GraphicsUnit.Point);
        using Font smallFont = new("Segoe UI", 11.0f, FontStyle.Regular, GraphicsUnit.Point);
        using Brush textBrush = new SolidBrush(Color.FromArgb(43, 50, 56));
        using Brush imageBrush = new SolidBrush(Color.FromArgb(219, 224, 228));
        using Pen framePen = new(Color.FromArgb(120, 130, 138), 2);
        using StringFormat centerFormat = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        graphics.DrawString("Specimen Images Catalogue", titleFont, textBrush, new RectangleF(50, 25, 800, 65), centerFormat);

        // The grid is three cells of 245 plus two gaps of 30, or 795 pixels, so startX = (900 -
        // 795) / 2 = 52 centres it.
        int startX = (bitmap.Width - 795) / 2;
        for (int i = 0; i < 6; i++)
        {
            int col = i % 3;
            int row = i / 3;
            int x = startX + col * 275;
            // Rows start at y 105 and 355; each cell's image, label and caption span 219 pixels,
            // so the second row ends at 574, inside the 700-pixel height.
            int y = 105 + row * 250;

            Rectangle image = new(x, y, 245, 160);
            graphics.FillRectangle(imageBrush, image);
            graphics.DrawRectangle(framePen, image);
            graphics.DrawString("Fossil image", smallFont, textBrush, image, centerFormat);
            graphics.DrawString($"Specimen {i + 1}", labelFont, textBrush,
                new RectangleF(x, y + 165, 245, 30), centerFormat);
            graphics.DrawString(editable
                    ? "Editable ID and description"
                    : "Rendered 8 x 10 catalogue page",
                smallFont, textBrush,
                new RectangleF(x, y + 194, 245, 25), centerFormat);
        }

        return bitmap;
    }

    /// <summary>
    /// Runs on every selection change. It first clears the accepted result and releases the old
    /// preview image, so no stale path or image survives a change. It then fills the name, the
    /// details and a freshly created full-size preview for the new selection.
    /// </summary>
    private void UpdateSelectedPreview()
    {
        var selected = GetSelectedItem();
        _btnOk.Enabled = selected is not null;

        // Clearing here means the result properties hold values only after AcceptSelection.
        SelectedTemplatePath = null;
        SelectedTemplateKind = WordTemplateSelectionKind.FileTemplate;
        _selectedPreviewImage?.Dispose();
        _selectedPreviewImage = null;
        _selectedPreview.Image = null;

        if (selected is null)
        {
            _selectedTemplateName.Text = string.Empty;
            _selectedTemplateDetails.Text = string.Empty;
            return;
        }




        _selectedTemplateName.Text = selected.DisplayName;
        if (selected.SelectionKind != WordTemplateSelectionKind.FileTemplate)
        {
            _selectedTemplateDetails.Text = "Built-in Word catalogue" + Environment.NewLine + selected.PreviewMessage;
        }
        else
        {
            // The flags are checked in order: a fallback preview wins over a generated one, and
            // when neither is set an existing preview file was used.
            string preview = selected.UsedFallbackPreview
            ? "Fallback preview"
            : selected.PreviewWasGenerated
                ? "Preview generated"
                : "Existing preview";

            _selectedTemplateDetails.Text =
            Path.GetFileName(selected.TemplatePath) + Environment.NewLine +
            preview + " — " + selected.PreviewMessage;
        }
        // The preview is rebuilt from its source rather than taken from the thumbnail list, so it
        // is loaded again at full size on each selection.
        _selectedPreviewImage = CreatePreviewImage(selected);
        _selectedPreview.Image = _selectedPreviewImage;
    }

    /// <summary>
    /// The list allows only one selection, so the first selected item is the only one; returns null
    /// when nothing is selected or the Tag is not a selection item.
    /// </summary>
    private WordTemplateSelectionItem? GetSelectedItem()
    {
        if (_templateList.SelectedItems.Count == 0)
            return null;

        return _templateList.SelectedItems[0].Tag as WordTemplateSelectionItem;
    }

    /// <summary>
    /// Shared by double-click, Enter in the list and the Use template button, and does nothing
    /// without a selection. It sets DialogResult and closes, so the caller gets OK with the result
    /// properties filled.
    /// </summary>
    private void AcceptSelection()
    {
        var selected = GetSelectedItem();
        if (selected is null)
            return;

        SelectedTemplatePath = selected.TemplatePath;
        SelectedTemplateKind = selected.SelectionKind;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Places Help at the left padding and Cancel at the right padding, with Use template 10 pixels
    /// left of Cancel, all centred vertically. Example: a 56-pixel bar with 32-pixel buttons gives
    /// Top = 12; with a client width of 1064 and right padding 12, Cancel sits at 952 and Use
    /// template at 822.
    /// </summary>
    private void PositionBottomButtons(Panel panel)
    {
        const int gap = 10;

        _btnHelp.Top = Math.Max(0, (panel.ClientSize.Height - _btnHelp.Height) / 2);
        _btnHelp.Left = panel.Padding.Left;

        _btnCancel.Top = Math.Max(0, (panel.ClientSize.Height - _btnCancel.Height) / 2);
        _btnCancel.Left = panel.ClientSize.Width - panel.Padding.Right - _btnCancel.Width;

        _btnOk.Top = _btnCancel.Top;
        _btnOk.Left = _btnCancel.Left - gap - _btnOk.Width;
    }

}

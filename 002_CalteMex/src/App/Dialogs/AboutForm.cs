/*
 * Builds a blocking About window with the title header, a description paragraph, publisher text, a
 * grid of edition details and two buttons. The constructor rejects a null license status, sets the
 * window chrome and size, lays out every control in BuildUi and then registers the form with the
 * theme manager. Edition and feature-access values are read from FeatureManager while the grid is
 * built. Close ends the dialog with DialogResult.OK, while License Agreement ends it with
 * DialogResult.Retry, so the caller can tell the two exits apart by the value ShowDialog returns.
 */
using CalteMex.Licensing;
using CalteMex.Theming;

namespace App.Dialogs;

/// <summary>
/// Blocking CalteMex application information window.
///
/// This window is intentionally read-only. It does not create, reserve, consume or extend any quota.
/// </summary>
internal sealed class AboutForm : Form
{
    private readonly LicenseStatus _licenseStatus;

    /// <summary>
    /// Throws ArgumentNullException before any window property is set or any control is created, so
    /// a null status never yields a half-built form.
    /// </summary>
    public AboutForm(LicenseStatus licenseStatus)
    {
        _licenseStatus = licenseStatus
            ?? throw new ArgumentNullException(nameof(licenseStatus));

        Text = "About CalteMex";

        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;

        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        Width = 760;
        Height = 650;
        MinimumSize = new Size(660, 560);

        // The controls are built before the form is registered with the theme manager, so the form
        // it receives already holds its full control tree.
        BuildUi();
        ApplicationThemeManager.Register(this);
    }

    private void BuildUi()
    {
        // One column and five rows, one row per block below; AutoScroll lets the content scroll
        // when the window is shrunk toward its 660×560 minimum.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 18),
            ColumnCount = 1,
            RowCount = 5,
            AutoScroll = true
        };

        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // header
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // paragraph
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // publisher block
        // Only this row takes a percentage, so it absorbs all extra or missing height on resize
        // while the other four rows keep their content height.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // license block
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // buttons

        Controls.Add(root);

        // ---------------------------------------------------------
        // Header
        // ---------------------------------------------------------

        var header = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 14)
        };

        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var icon = new Label
        {
            Text = "🦴",
            Font = new Font("Segoe UI Emoji", 30f, FontStyle.Regular),
            AutoSize = true,
            Margin = new Padding(0, 0, 14, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // The icon spans both header rows, so the title and subtitle stack on top of each other in
        // the second column, to the right of the icon.
        header.SetRowSpan(icon, 2);

        var title = new Label
        {
            Text = "CalteMex",
            Font = new Font("Segoe UI", 22f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0)
        };

        var subtitle = new Label
        {
            Text = "Fossil collection, curation and research management",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
            AutoSize = true,
            Margin = new Padding(1, 2, 0, 0)
        };

        header.Controls.Add(icon, 0, 0);
        header.Controls.Add(title, 1, 0);
        header.Controls.Add(subtitle, 1, 1);

        root.Controls.Add(header, 0, 0);

        // ---------------------------------------------------------
        // Presentation paragraph
        // ---------------------------------------------------------

        var presentation = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            MaximumSize = new Size(680, 0),
            Margin = new Padding(0, 0, 0, 16),
            Text =
                "CalteMex is a collection-management workspace for fossils, rocks and minerals. " +
                "Designed for dedicated collectors, paleontologists, educators and smaller museums, it brings specimen " +
                "documentation, taxonomy, locality and geology, images, physical storage, conservation, labels, reports and day-to-day " +
                "collection work into one coherent system. Its purpose is simple: preserve the scientific context behind " +
                "every specimen while keeping the collection practical to use, search, document and grow."
        };

        root.Controls.Add(presentation, 0, 1);

        // ---------------------------------------------------------
        // Publisher / creator
        // ---------------------------------------------------------

        var publisher = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 16),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Text =
                "Published by Example Software Studio\r\n" +
                "Created by Jordan Fielding  •  Copyright © 2026 Jordan Fielding\r\n" +
                "publisher.example"
        };

        root.Controls.Add(publisher, 0, 2);

        // ---------------------------------------------------------
        // License
        // ---------------------------------------------------------

        var licenseGroup = new GroupBox
        {
            Text = "CalteMex FREE edition",
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 12, 14, 12),
            Margin = new Padding(0, 0, 0, 14)
        };

        root.Controls.Add(licenseGroup, 0, 3);

        // The table starts with no rows; each AddDetail call appends one row together with its
        // matching row style.
        var details = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 0,
            AutoScroll = true
        };

        // A fixed 150-pixel column keeps every caption aligned, and the value column takes the
        // remaining width.
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        licenseGroup.Controls.Add(details);

        AddDetail(details, "Version", "v1.0.6");
        // Blank or whitespace values from FeatureManager are shown as a dash by AddDetail, not as
        // an empty cell.
        AddDetail(details, "Edition", FeatureManager.CurrentEditionDisplayName);
        AddDetail(details, "Activation", "Not required — CalteMex FREE is ready to use.");
        AddDetail(details, "Feature access", FeatureManager.AccessModeDisplayName);
        AddDetail(details, "Preview access", "PRO and Institutional features can be explored through read-only previews.");

        // ---------------------------------------------------------
        // Buttons
        // ---------------------------------------------------------
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };

        // Because DialogResult is OK, clicking this button ends the modal dialog without any
        // handler.
        var closeButton = new Button
        {
            Text = "Close",
            AutoSize = true,
            MinimumSize = new Size(94, 32),
            DialogResult = DialogResult.OK
        };

        var agreementButton = new Button
        {
            Text = "License Agreement...",
            AutoSize = true,
            MinimumSize = new Size(142, 32)
        };

        agreementButton.Click += ShowLicenseAgreement;

        buttons.Controls.Add(closeButton);
        buttons.Controls.Add(agreementButton);

        root.Controls.Add(buttons, 0, 4);

        // Enter and Escape both press Close, so either key ends the dialog with DialogResult.OK.
        AcceptButton = closeButton;
        CancelButton = closeButton;
    }

    /// <summary>
    /// Sets Retry before closing, so the caller's ShowDialog call returns Retry instead of the OK
    /// that Close returns.
    /// </summary>
    private void ShowLicenseAgreement(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Retry;
        Close();
    }

    /// <summary>
    /// Appends one caption/value row to the table; the caption is bold and the value wraps at 470
    /// pixels.
    /// </summary>
    private static void AddDetail(
        TableLayoutPanel table,
        string label,
        string value)
    {
        // The post-increment uses the current count as the new row index; on an empty table the
        // first call gets row 0 and RowCount becomes 1.
        int row = table.RowCount++;

        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var labelControl = new Label
        {
            Text = label,
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(0, 4, 12, 6),
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        var valueControl = new Label
        {
            Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 4, 0, 6),
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        table.Controls.Add(labelControl, 0, row);
        table.Controls.Add(valueControl, 1, row);
    }
}

/*
 * Edits one resource in a modal dialog that works on a clone of the object passed in, so the
 * caller's instance is left alone and the result is read from Resource after the dialog returns
 * OK. The constructor fills the controls from the clone, builds the layout, wires the events and
 * then sets the target controls for the selected type. The type combo drives the target label, the
 * Browse button and the test button's text. Both the test button and OK pass the target text
 * through ResourceTargetHelper, which validates and normalizes it.
 */
using CalteMex.OnlineResources;

namespace PhoneScanner;

internal sealed class ResourceEditForm : Form
{
    /// <summary>
    /// These are display strings for the type combo; IsLocalFileSelected compares against them,
    /// while the stored ResourceType values are "Web" and "LocalFile".
    /// </summary>
    private const string WebTypeText = "Web link";
    private const string LocalFileTypeText = "Local file";

    private readonly TextBox _name = new()
    {
        Dock = DockStyle.Fill
    };

    /// <summary>
    /// DropDown style lets the user type a category that is not in the list, which is why
    /// SaveAndClose reads Text rather than SelectedItem.
    /// </summary>
    private readonly ComboBox _category = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDown
    };

    private readonly Label _categoryHint = new()
    {
        Text = "Choose an existing category or type a new category name.",
        AutoSize = true,
        Padding = new Padding(0, 2, 0, 0)
    };

    /// <summary>
    /// DropDownList limits the selection to the two type strings added in the constructor.
    /// </summary>
    private readonly ComboBox _type = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    /// <summary>
    /// UpdateTargetUi switches this text between "Web address:" and "Local file:".
    /// </summary>
    private readonly Label _targetLabel = CreateLabel("Web address:");

    private readonly TextBox _target = new()
    {
        Dock = DockStyle.Fill
    };

    private readonly Button _browse = new()
    {
        Text = "Browse...",
        AutoSize = true
    };

    private readonly Button _test = new()
    {
        Text = "Test link",
        AutoSize = true
    };

    private readonly TextBox _description = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsReturn = true,
        ScrollBars = ScrollBars.Vertical,
        Height = 78
    };

    private readonly CheckBox _enabled = new()
    {
        Text = "Show this resource in the Resources menu",
        AutoSize = true,
        Checked = true
    };

    private readonly Button _ok = new()
    {
        Text = "OK",
        AutoSize = true
    };

    /// <summary>
    /// Because Cancel carries DialogResult.Cancel, clicking it closes the dialog without running
    /// any validation.
    /// </summary>
    private readonly Button _cancel = new()
    {
        Text = "Cancel",
        AutoSize = true,
        DialogResult = DialogResult.Cancel
    };

    /// <summary>
    /// Holds the clone made in the constructor; callers read it after ShowDialog returns OK.
    /// </summary>
    public OnlineResourceLink Resource { get; private set; }

    public ResourceEditForm(
        OnlineResourceLink resource,
        IEnumerable<string> categories = null)
    {
        // A null resource throws before any UI is set up, and all later edits go to the copy.
        Resource = (resource ?? throw new ArgumentNullException(
            nameof(resource))).Clone();

        // A blank Name marks a new entry, so a resource passed in with an empty Name gets the
        // title "Add Resource".
        Text = string.IsNullOrWhiteSpace(Resource.Name)
            ? "Add Resource"
            : "Edit Resource";
        StartPosition = FormStartPosition.CenterParent;
        Width = 760;
        Height = 500;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        // Blank names are dropped, names that differ only in case collapse to the first one seen,
        // and the rest are sorted case-insensitively; for example ["web", "Books", "WEB", " "]
        // becomes ["Books", "web"].
        var orderedCategories = (categories ?? Array.Empty<string>())
            .Where(static category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(static category => category, StringComparer.CurrentCultureIgnoreCase);

        foreach (string category in orderedCategories)
        {
            _category.Items.Add(category);
        }

        _type.Items.AddRange(new object[] { WebTypeText, LocalFileTypeText });

        _name.Text = Resource.Name;
        // A blank stored category is shown as "Other", which is the same fallback SaveAndClose
        // applies.
        _category.Text = string.IsNullOrWhiteSpace(Resource.Category)
            ? "Other"
            : Resource.Category;
        // Any type that is not a local file selects the web entry, matching the rule in
        // IsLocalFile.
        _type.SelectedItem = Resource.IsLocalFile
            ? LocalFileTypeText
            : WebTypeText;
        // Target returns LocalPath or Url according to the type, so only the active field is
        // shown; SaveAndClose clears the other one.
        _target.Text = Resource.Target;
        _description.Text = Resource.Description;
        _enabled.Checked = Resource.Enabled;

        // SelectedItem was set before AttachEvents ran, so no change event fired, and
        // UpdateTargetUi has to be called explicitly to match the initial type.
        BuildLayout();
        AttachEvents();
        UpdateTargetUi();

        // Enter runs SaveAndClose, except in the description box, where it starts a new line. _ok
        // has no DialogResult of its own, so the dialog closes only after validation passes.
        AcceptButton = _ok;
        CancelButton = _cancel;

        CalteMex.Theming.ApplicationThemeManager.Register(this);
    }

    private void BuildLayout()
    {
        // The rows are name, category, type, target, description (which takes the remaining
        // height), the enabled check box and a 4-pixel spacer, next to a fixed 150-pixel label
        // column.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 7,
            Padding = new Padding(14),
            AutoSize = false
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        // This row is 58 pixels so it can hold the 30-pixel category combo with the hint text
        // below it.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 4f));

        layout.Controls.Add(CreateLabel("Name:"), 0, 0);
        layout.Controls.Add(_name, 1, 0);

        layout.Controls.Add(CreateLabel("Category:"), 0, 1);

        var categoryPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        categoryPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        categoryPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        categoryPanel.Controls.Add(_category, 0, 0);
        categoryPanel.Controls.Add(_categoryHint, 0, 1);
        layout.Controls.Add(categoryPanel, 1, 1);

        layout.Controls.Add(CreateLabel("Resource type:"), 0, 2);
        layout.Controls.Add(_type, 1, 2);

        layout.Controls.Add(_targetLabel, 0, 3);

        var targetPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            Margin = Padding.Empty
        };
        // The text box takes all spare width, and the two buttons size to their own text.
        targetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        targetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        targetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        targetPanel.Controls.Add(_target, 0, 0);
        targetPanel.Controls.Add(_browse, 1, 0);
        targetPanel.Controls.Add(_test, 2, 0);
        layout.Controls.Add(targetPanel, 1, 3);

        layout.Controls.Add(CreateLabel("Description:"), 0, 4);
        layout.Controls.Add(_description, 1, 4);
        layout.Controls.Add(_enabled, 1, 5);

        // With RightToLeft flow the first control added sits at the far right, so Cancel is
        // rightmost and OK is to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_ok);

        // The Fill panel is added before the Bottom-docked button bar, so the bar is docked first
        // and the layout fills only the space above it.
        Controls.Add(layout);
        Controls.Add(buttons);
    }

    private void AttachEvents()
    {
        _type.SelectedIndexChanged += (_, _) => UpdateTargetUi();
        _browse.Click += (_, _) => BrowseForLocalFile();
        _test.Click += (_, _) => TestCurrentTarget();
        _ok.Click += (_, _) => SaveAndClose();
    }

    /// <summary>
    /// This is an ordinal comparison against the display text; if nothing is selected, SelectedItem
    /// is null and the type counts as a web link.
    /// </summary>
    private bool IsLocalFileSelected =>
        string.Equals(
            _type.SelectedItem?.ToString(),
            LocalFileTypeText,
            StringComparison.Ordinal);

    /// <summary>
    /// Switching the type leaves the target text as it is, so text entered for one kind is
    /// validated under the other kind's rules at save.
    /// </summary>
    private void UpdateTargetUi()
    {
        bool localSelected = IsLocalFileSelected;
        _targetLabel.Text = localSelected ? "Local file:" : "Web address:";
        _browse.Visible = localSelected;
        _browse.Enabled = localSelected;
        _test.Text = localSelected ? "Open file" : "Test link";
    }

    private void BrowseForLocalFile()
    {
        // The filter order makes the PDF filter the default one shown, and CheckFileExists ensures
        // the picked file exists at the moment it is chosen.
        using var dialog = new OpenFileDialog
        {
            Title = "Select a resource file",
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false,
            Filter =
                "PDF books (*.pdf)|*.pdf|" +
                "Documents (*.pdf;*.doc;*.docx;*.txt;*.rtf;*.html;*.htm)|" +
                "*.pdf;*.doc;*.docx;*.txt;*.rtf;*.html;*.htm|" +
                "Images (*.jpg;*.jpeg;*.png;*.tif;*.tiff)|" +
                "*.jpg;*.jpeg;*.png;*.tif;*.tiff|" +
                "All files (*.*)|*.*"
        };

        // This opens the dialog in the folder of the current entry, with quotes stripped the same
        // way as in TryValidateLocalPath. If the text cannot be parsed, the exception is swallowed
        // and the dialog opens at its default location.
        try
        {
            string currentPath = _target.Text.Trim().Trim('"');
            if (currentPath.Length > 0)
            {
                // For "C:\a\b.pdf" this gives "C:\a"; for a bare "b.pdf" it gives an empty string,
                // and InitialDirectory is left unset.
                string directory = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(directory) &&
                    Directory.Exists(directory))
                {
                    dialog.InitialDirectory = directory;
                }
            }
        }
        catch
        {
            // The current value is not usable as an initial directory.
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The chosen path is stored unvalidated; validation happens only when OK is clicked.
            _target.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// This tests the unsaved text in the boxes, so a target can be tried before saving; the helper
    /// shows its own messages on failure.
    /// </summary>
    private void TestCurrentTarget()
    {
        if (IsLocalFileSelected)
        {
            ResourceTargetHelper.OpenLocalFile(
                this,
                _target.Text,
                _name.Text);
        }
        else
        {
            ResourceTargetHelper.OpenWebResource(
                this,
                _target.Text,
                _name.Text);
        }
    }

    /// <summary>
    /// With AutoSize off and Dock set to Fill, the label fills its cell, and MiddleLeft centers the
    /// text vertically within the row height.
    /// </summary>
    private static Label CreateLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false
        };
    }

    /// <summary>
    /// The steps run in this order: check the name, apply the category fallback, copy the simple
    /// fields, then validate the target. If the target check fails, Resource already holds the new
    /// name, category, description and enabled flag, but the dialog stays open and DialogResult is
    /// not set.
    /// </summary>
    private void SaveAndClose()
    {
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(
                this,
                "Enter a name for the resource.",
                "Resource",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _name.Focus();
            return;
        }

        // An empty typed category becomes "Other", matching the fallback used in the constructor.
        string category = _category.Text.Trim();
        if (category.Length == 0)
        {
            category = "Other";
        }

        Resource.Name = name;
        Resource.Category = category;
        Resource.Description = _description.Text.Trim();
        Resource.Enabled = _enabled.Checked;

        if (IsLocalFileSelected)
        {
            if (!ResourceTargetHelper.TryValidateLocalPath(
                    _target.Text,
                    out string localPath,
                    out string errorMessage))
            {
                MessageBox.Show(
                    this,
                    errorMessage,
                    "Resource",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                _target.Focus();
                return;
            }

            // This stores the normalized path, with environment variables expanded and made full,
            // and clears Url so only one target field holds a value.
            Resource.ResourceType = "LocalFile";
            Resource.LocalPath = localPath;
            Resource.Url = string.Empty;
        }
        else
        {
            if (!ResourceTargetHelper.TryValidateWebAddress(
                    _target.Text,
                    out string url,
                    out string errorMessage))
            {
                MessageBox.Show(
                    this,
                    errorMessage,
                    "Resource",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                _target.Focus();
                return;
            }

            Resource.ResourceType = "Web";
            Resource.Url = url;
            Resource.LocalPath = string.Empty;
        }

        // Setting DialogResult is what makes ShowDialog return OK to the caller.
        DialogResult = DialogResult.OK;
        Close();
    }
}

/*
 * Shows the fields of one ExternalTaxonSearchDefinition for editing and, on OK, sets the edited
 * values on the object its Clone returns, leaving that object in Result. The constructor builds a
 * two-column table of label and editor rows, fills the editors from the given definition and wires
 * OK to Accept. Cancel closes through its DialogResult and leaves Result null. Accept keeps the
 * dialog open until the name is non-blank and the URL parses as an absolute http or https address.
 */
using CalteMex.Taxonomy.Descriptions;

namespace PhoneScanner;

/// <summary>
/// Edits one external taxon search: its button name, the URL with its [search] placeholder, the
/// search text with its [taxon] placeholder, and whether the text is URL-encoded. Result is set
/// only when OK passes validation.
/// </summary>
internal sealed class TaxonSearchDialog : Form
{
    /// <summary>
    /// The definition the dialog was opened with. Accept starts Result from _search.Clone() and
    /// then sets only the five edited properties on it.
    /// </summary>
    private readonly ExternalTaxonSearchDefinition _search;
    private readonly TextBox _name = new() { Dock = DockStyle.Fill };
    private readonly TextBox _url = new() { Dock = DockStyle.Fill };
    private readonly TextBox _searchString = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _encode = new() { Text = "URL-encode the search text", AutoSize = true };
    private readonly CheckBox _enabled = new() { Text = "Enabled", AutoSize = true };

    public ExternalTaxonSearchDefinition? Result { get; private set; }

    public TaxonSearchDialog(ExternalTaxonSearchDefinition search, bool isNew)
    {
        _search = search ?? throw new ArgumentNullException(nameof(search));
        Text = isNew ? "Add Taxon Search" : "Edit Taxon Search";
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(620, 250);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 7 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.Controls.Add(new Label { Text = "Name", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); root.Controls.Add(_name, 1, 0);
        root.Controls.Add(new Label { Text = "URL", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1); root.Controls.Add(_url, 1, 1);
        root.Controls.Add(new Label { Text = "Search text", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2); root.Controls.Add(_searchString, 1, 2);
        root.Controls.Add(new Label { Text = "[search] in the URL takes the search text; [taxon] in the text takes the taxon name.", AutoSize = true, ForeColor = SystemColors.GrayText }, 1, 3);
        root.Controls.Add(_encode, 1, 4);
        root.Controls.Add(_enabled, 1, 5);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // OK has no DialogResult of its own. Pressing it, or Enter through AcceptButton, runs
        // Accept, and the dialog closes only when Accept sets DialogResult itself.
        var ok = new Button { Text = "OK", Width = 90 };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        root.Controls.Add(buttons, 0, 6); root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        AcceptButton = ok; CancelButton = cancel;

        _name.Text = search.Name;
        _url.Text = search.Url;
        _searchString.Text = search.SearchString;
        _encode.Checked = search.EncodeSearchText;
        _enabled.Checked = search.Enabled;
        ok.Click += (_, _) => Accept();
    }

    private void Accept()
    {
        string url = _url.Text.Trim();
        // The [search] placeholder is swapped for a plain letter only for this check, so a query
        // ending in q=[search] is parsed as q=x. The stored URL keeps the placeholder. Other
        // schemes such as ftp or file fail the check, while the search text is not checked and may
        // be empty.
        if (_name.Text.Trim().Length == 0 || !Uri.TryCreate(url.Replace("[search]", "x"), UriKind.Absolute, out Uri? parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(this, "Enter a name and an http:// or https:// URL.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Properties are set on the object Clone returns, not on _search, and Result is assigned
        // only after validation has passed.
        var result = _search.Clone();
        result.Name = _name.Text.Trim();
        result.Url = url;
        result.SearchString = _searchString.Text.Trim();
        result.EncodeSearchText = _encode.Checked;
        result.Enabled = _enabled.Checked;
        Result = result;
        DialogResult = DialogResult.OK;
        Close();
    }
}

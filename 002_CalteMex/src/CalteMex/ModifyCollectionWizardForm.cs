using CalteMex.Collections;
using CalteMex.Collections.Setup;

namespace CalteMex;

/// <summary>
/// Modify Collection: edits the descriptive details of the active collection (name, code,
/// institution, author, description, contact). OK builds the ModificationPlan that the main window
/// executes and saves; the sites are left unchanged by this window.
/// </summary>
internal sealed class ModifyCollectionWizardForm : Form
{
    private readonly CollectionDefinition _original;
    private readonly IReadOnlyList<CollectionDefinition> _registered;
    private readonly TextBox _name = new() { Width = 380 };
    private readonly TextBox _code = new() { Width = 380 };
    private readonly TextBox _institution = new() { Width = 380 };
    private readonly TextBox _author = new() { Width = 380 };
    private readonly TextBox _contact = new() { Width = 380 };
    private readonly TextBox _description = new() { Width = 380, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical };

    public ModifyCollectionWizardForm(CollectionDefinition collection, IEnumerable<CollectionDefinition> registeredCollections)
    {
        _original = collection ?? throw new ArgumentNullException(nameof(collection));
        _registered = (registeredCollections ?? Enumerable.Empty<CollectionDefinition>()).Where(other => other.Id != collection.Id).ToList();

        Text = "Modify Collection — " + collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 380);

        _name.Text = collection.Name;
        _code.Text = collection.CollectionCode;
        _institution.Text = collection.Institution;
        _author.Text = collection.Author;
        _contact.Text = collection.ContactInformation;
        _description.Text = collection.Description;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        AddRow(layout, "Name", _name);
        AddRow(layout, "Collection code", _code);
        AddRow(layout, "Institution", _institution);
        AddRow(layout, "Author", _author);
        AddRow(layout, "Contact", _contact);
        AddRow(layout, "Description", _description);
        layout.Controls.Add(new Label());
        layout.Controls.Add(new Label { Text = "Data folder: " + collection.DataFolder, AutoSize = true, ForeColor = SystemColors.GrayText });

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var apply = new Button { Text = "Apply", AutoSize = true };
        apply.Click += (_, _) => BuildPlanAndClose();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(apply);
        AcceptButton = apply;
        CancelButton = cancel;

        Controls.Add(layout);
        Controls.Add(buttons);
    }

    /// <summary>Set when Apply validated the edits; null after Cancel.</summary>
    public CollectionModificationPlan? ModificationPlan { get; private set; }

    private static void AddRow(TableLayoutPanel layout, string label, Control field)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 12, 3) });
        layout.Controls.Add(field);
    }

    private void BuildPlanAndClose()
    {
        var updated = new CollectionDefinition
        {
            Id = _original.Id,
            Name = _name.Text.Trim(),
            CollectionCode = _code.Text.Trim(),
            DataFolder = _original.DataFolder,
            Author = _author.Text.Trim(),
            Institution = _institution.Text.Trim(),
            Description = _description.Text.Trim(),
            ContactInformation = _contact.Text.Trim(),
            CreatedDateUtc = _original.CreatedDateUtc,
            OwnershipCategory = _original.OwnershipCategory,
            AcquisitionDate = _original.AcquisitionDate,
            IsReadOnly = _original.IsReadOnly,
            ModifiedDateUtc = DateTime.UtcNow
        };

        CollectionValidationResult validation = new CollectionValidator().Validate(updated, _registered);
        if (!validation.IsValid)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, validation.Errors.Select(error => "• " + error)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ModificationPlan = new CollectionModificationPlan { OriginalCollection = _original, UpdatedCollection = updated };
        DialogResult = DialogResult.OK;
        Close();
    }
}

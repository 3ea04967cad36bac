/*
 * Builds a read-only dialog listing every catalogued feature with the edition that includes it and
 * the access the running edition gets. Rows are sorted by required edition, then by name. A
 * feature passed to the constructor is selected and scrolled into view. Edition names come from
 * each enum value's Description attribute through EditionName. A single Close button ends the
 * dialog.
 */
using CalteMex.Licensing;

namespace CalteMex;

/// <summary>
/// Compares the editions: every catalogued feature with the edition that includes it and what
/// this build allows for it. Read-only; it unlocks nothing.
/// </summary>
internal sealed class ProEditionInformationForm : Form
{
    /// <summary>With a feature, that feature's row is selected and shown first.</summary>
    public ProEditionInformationForm(CalteMexFeature? selectedFeature)
    {
        Text = "Compare CalteMex Free / Pro / Institutional";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // The initial width fits the four columns (300 + 170 + 130 + 280 = 880) plus borders. The
        // window cannot shrink below 600×400.
        Size = new Size(900, 620);
        MinimumSize = new Size(600, 400);

        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, ShowItemToolTips = true };
        list.Columns.Add("Feature", 300);
        list.Columns.Add("Included from", 170);
        list.Columns.Add("In this build", 130);
        list.Columns.Add("Description", 280);

        CalteMexEdition current = FeatureManager.CurrentEdition;
        // Ordering by RequiredEdition uses the enum's underlying values, so lower values come
        // first. Ties are ordered by display name, ignoring case in the current culture.
        foreach (FeatureDefinition definition in FeatureCatalog.All
                     .OrderBy(definition => definition.RequiredEdition)
                     .ThenBy(definition => definition.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            // The description appears both as the tooltip and in the last column, so it stays
            // readable when that column is cut off.
            var item = new ListViewItem(definition.DisplayName) { ToolTipText = definition.Description, Tag = definition.Feature };
            item.SubItems.Add(EditionName(definition.RequiredEdition));
            // The third column shows the ToString of what GetPlannedAccess returns for the running
            // edition and this feature.
            item.SubItems.Add(EditionFeatureMatrix.GetPlannedAccess(current, definition.Feature).ToString());
            item.SubItems.Add(definition.Description);
            list.Items.Add(item);
            // Comparing a null selectedFeature with a value is false, so with no feature nothing
            // is selected.
            if (selectedFeature == definition.Feature)
            {
                item.Selected = true;
                item.EnsureVisible();
            }
        }

        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(8, 10, 8, 0),
            Text = "This copy of CalteMex runs as " + EditionName(current) + "."
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(close);
        AcceptButton = close;
        // Close is both the accept and the cancel button, so Enter and Escape also close the
        // dialog. Its OK result ends a modal ShowDialog.
        CancelButton = close;

        // Docking is laid out from the last control added: buttons take the bottom edge, the
        // header takes the top, and the Fill list gets the rest. This is why the list is added
        // first.
        Controls.Add(list);
        Controls.Add(header);
        Controls.Add(buttons);
    }

    /// <summary>The edition's Description attribute ("CalteMex FREE" ...), or its name.</summary>
    private static string EditionName(CalteMexEdition edition)
    {
        // The enum field is looked up by name. A value with no named member gives a null field, so
        // its plain ToString is used.
        var field = typeof(CalteMexEdition).GetField(edition.ToString());
        var description = field?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
            .OfType<System.ComponentModel.DescriptionAttribute>().FirstOrDefault();
        return description?.Description ?? edition.ToString();
    }
}

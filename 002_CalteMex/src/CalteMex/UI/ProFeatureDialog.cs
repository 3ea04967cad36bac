/*
 * Shows a modal explanation when a feature is locked for the running edition, built from the
 * feature's catalog definition: its name, description, required edition and a status line that
 * depends on whether access is preview-only. The result is Preview only when a preview was offered
 * and the user pressed it. Close, Escape or any other way of dismissing the dialog gives Close.
 */
using CalteMex.Licensing;

namespace CalteMex.UI;

public enum ProFeatureDialogChoice
{
    Close,
    Preview
}

/// <summary>
/// Tells the user that a feature needs another edition than the one running, with what the
/// feature does. When a preview is offered, the user can open it instead; the dialog never
/// unlocks the feature.
/// </summary>
public static class ProFeatureDialog
{
    public static ProFeatureDialogChoice ShowForFeature(IWin32Window? owner, CalteMexFeature feature, FeatureAccess access, bool offerPreview)
    {
        // The required edition's display name is used both in the window title and in the message.
        FeatureDefinition definition = FeatureCatalog.Get(feature);
        string required = FeatureManager.GetEditionDisplayName(definition.RequiredEdition);

        using var form = new Form
        {
            Text = definition.DisplayName + " — " + required,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(520, 230)
        };
        // A help context is attached only for positive IDs.
        if (definition.HelpContextId > 0)
            CalteMex.Help.WinForms.HtmlHelpService.SetContext(form, definition.HelpContextId);

        // Only PreviewOnly access gets the preview wording; every other access value is described
        // as unavailable.
        string status = access == FeatureAccess.PreviewOnly
            ? "This edition can only preview it."
            : "It is not available in this edition.";
        var title = new Label
        {
            Text = definition.DisplayName,
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold),
            Padding = new Padding(12, 8, 12, 0)
        };
        var text = new Label
        {
            Text = ToolTipTextFormatter.Wrap(definition.Description) + Environment.NewLine + Environment.NewLine
                + $"{definition.DisplayName} requires {required}. {status} You are using {FeatureManager.CurrentEditionDisplayName}.",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 6, 12, 6)
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 100, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        form.CancelButton = close;
        // The Preview button returns OK and becomes the Enter button, and it exists only when a
        // preview is offered.
        if (offerPreview)
        {
            var preview = new Button { Text = "Preview", Width = 100, DialogResult = DialogResult.OK };
            buttons.Controls.Add(preview);
            form.AcceptButton = preview;
        }

        // The filled text label is added first, so the title above it and the buttons below are
        // laid out before it takes the remaining space.
        form.Controls.Add(text);
        form.Controls.Add(title);
        form.Controls.Add(buttons);

        // Without an owner the dialog is centred on screen and shown without a parent window.
        DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        // Checking offerPreview as well means an OK result can map to Preview only when the
        // Preview button was offered.
        return offerPreview && result == DialogResult.OK ? ProFeatureDialogChoice.Preview : ProFeatureDialogChoice.Close;
    }
}

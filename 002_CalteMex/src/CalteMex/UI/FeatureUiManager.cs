/*
 * Adds edition labels to WinForms menu items and buttons and gates feature actions behind
 * entitlement checks. On the first mark, each control's original text, and for menu items its
 * tooltip, is stored in a weakly keyed table, so later marks rebuild the label from that text
 * instead of stacking suffixes. The refresh methods walk a menu or control tree and re-mark only
 * the items already registered. Execute runs the allowed action, shows a refusal, or offers a
 * preview dialog, depending on the entitlement decision and access level.
 */
using System.Runtime.CompilerServices;
using CalteMex.Licensing;
using FreePreview;

namespace CalteMex.UI;

public static class FeatureUiManager
{
    /// <summary>
    /// ConditionalWeakTable keeps an entry only as long as its control is alive, so registrations
    /// need no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripMenuItem, MenuRegistration> MenuRegistrations = new();
    private static readonly ConditionalWeakTable<Button, ButtonRegistration> ButtonRegistrations = new();

    public static void MarkMenuItem(ToolStripMenuItem item, CalteMexFeature feature)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only the first call records the text and feature. Later calls keep that stored text but
        // apply the feature passed in.
        if (!MenuRegistrations.TryGetValue(item, out var registration))
        {
            registration = new MenuRegistration(item.Text, item.ToolTipText ?? string.Empty, feature);
            MenuRegistrations.Add(item, registration);
        }

        if (!FeatureManager.ShouldShowEditionIndicator(feature))
        {
            // The stored original is restored, so an indicator added earlier is removed when it no
            // longer applies.
            item.Text = registration.OriginalText;
            item.ToolTipText = ToolTipTextFormatter.Wrap(registration.OriginalToolTipText);
            return;
        }

        var editionText = FeatureManager.GetEditionIndicator(feature);
        item.Text = registration.OriginalText + "   [" + editionText + "]";
        var description = FeatureCatalog.Get(feature).Description;
        var featureDefinition = FeatureCatalog.Get(feature);
        var freePreviewAvailable = PreviewAccess.CanPreview(feature);
        var editionLockedHelp = featureDefinition.PreviewCapability == FeaturePreviewCapability.ReadOnly || freePreviewAvailable
            ? " Requires " + FeatureManager.GetEditionDisplayName(featureDefinition.RequiredEdition) + "; a FREE screenshot preview is available."
            : " Requires " + FeatureManager.GetEditionDisplayName(featureDefinition.RequiredEdition) + ".";
        // Blank pieces are dropped before joining. With an empty original tooltip, the result is
        // just the description followed by the edition help.
        item.ToolTipText = ToolTipTextFormatter.Wrap(string.Join(" ", new[] { registration.OriginalToolTipText.Trim(), description, editionLockedHelp.Trim() }.Where(static value => !string.IsNullOrWhiteSpace(value))));
    }

    public static void MarkButton(Button button, CalteMexFeature feature)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (!ButtonRegistrations.TryGetValue(button, out var registration))
        {
            registration = new ButtonRegistration(button.Text, feature);
            ButtonRegistrations.Add(button, registration);
        }

        if (!FeatureManager.ShouldShowEditionIndicator(feature))
        {
            button.Text = registration.OriginalText;
            return;
        }

        var editionText = FeatureManager.GetEditionIndicator(feature);
        button.Text = registration.OriginalText + " [" + editionText + "]";
    }

    public static void Execute(IWin32Window owner, CalteMexFeature feature, Action allowedAction, Action? previewAction = null, EntitlementOperation operation = EntitlementOperation.View)
    {
        ArgumentNullException.ThrowIfNull(allowedAction);
        // The decision is checked before the access level. Denied access only matters once the
        // decision has refused.
        var decision = EntitlementAuthorization.Evaluate(feature, operation);
        var access = FeatureManager.GetAccess(feature);
        if (decision.IsAllowed)
        {
            allowedAction();
            return;
        }

        if (access == FeatureAccess.Denied)
        {
            MessageBox.Show(owner, decision.Message, "Operation not authorized", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var offerFreePreview = PreviewAccess.IsPreviewable(feature);
        // && binds tighter than ||, so a free preview is offered on its own. Otherwise the preview
        // needs a View operation, PreviewOnly access, a passing CanPreview check and a non-null
        // previewAction.
        var preview = offerFreePreview || operation == EntitlementOperation.View && access == FeatureAccess.PreviewOnly && FeatureManager.CanPreview(feature) && previewAction != null;
        var choice = ProFeatureDialog.ShowForFeature(owner, feature, access, preview);
        if (choice != ProFeatureDialogChoice.Preview)
        {
            return;
        }

        // If the free preview is shown, the caller's previewAction is skipped. Otherwise execution
        // falls through to it.
        if (offerFreePreview && PreviewAccess.ShowPreview(owner, feature))
        {
            return;
        }

        if (previewAction == null)
        {
            return;
        }

        // The context is disposed when previewAction returns or throws, so the preview scope
        // covers only this call.
        using (FeaturePreviewContext.Begin(feature))
        {
            previewAction();
        }
    }

    public static void RefreshMenuIndicators(ToolStrip? root)
    {
        if (root == null)
        {
            return;
        }

        // Only top-level ToolStripMenuItem entries are visited. Separators and other item types,
        // and their children, are skipped.
        foreach (var menuItem in root.Items.OfType<ToolStripMenuItem>())
        {
            RefreshMenuIndicators(menuItem);
        }
    }

    public static void RefreshIndicators(Control? root)
    {
        if (root == null)
        {
            return;
        }

        // Unregistered buttons keep their text, but their child controls are still searched.
        if (root is Button button && ButtonRegistrations.TryGetValue(button, out var registration))
        {
            MarkButton(button, registration.Feature);
        }

        foreach (Control child in root.Controls)
        {
            RefreshIndicators(child);
        }
    }

    private static void RefreshMenuIndicators(ToolStripMenuItem item)
    {
        if (MenuRegistrations.TryGetValue(item, out var registration))
        {
            MarkMenuItem(item, registration.Feature);
        }

        foreach (var child in item.DropDownItems.OfType<ToolStripMenuItem>())
        {
            RefreshMenuIndicators(child);
        }
    }

    private sealed record MenuRegistration(string OriginalText, string OriginalToolTipText, CalteMexFeature Feature);

    private sealed record ButtonRegistration(string OriginalText, CalteMexFeature Feature);
}

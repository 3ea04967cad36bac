/*
 * Looks up each feature's help context id in the feature catalog and opens that help topic for an
 * owner window.
 */
using System.Windows.Forms;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;

namespace CalteMex.UI;

public static class FeatureHelpMap
{
    public static int GetContextId(CalteMexFeature feature) => FeatureCatalog.Get(feature).HelpContextId;

    public static bool ShowHelp(IWin32Window? owner, CalteMexFeature feature) => HtmlHelpService.ShowContext(owner, GetContextId(feature));
}

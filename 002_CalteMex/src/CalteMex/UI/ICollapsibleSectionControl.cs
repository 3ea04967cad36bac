using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// A section control that collapses itself to its title header. A host that draws its own
    /// collapse header switches the control's own button off with SetExternalCollapseHost.
    /// </summary>
    public interface ICollapsibleSectionControl
    {
        bool IsSectionCollapsed { get; }

        void ConfigureCollapseHeader(Label titleLabel);

        void SetSectionCollapsed(bool collapsed, bool persist = true);

        void SetExternalCollapseHost(bool externalHost);
    }
}

using System.Drawing;
using System.Windows.Forms;
using FreePreview;

namespace ControlTheming
{
    /// <summary>Menus, tool bars and status bars drawn in the colours of a theme palette.</summary>
    internal sealed class ThemeToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly ThemePalette _palette;

        public ThemeToolStripRenderer(ThemePalette palette)
            : base(new PaletteColorTable(palette))
        {
            _palette = palette;
            RoundedEdges = palette.UseRoundedCorners;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled
                ? e.Item.Selected || e.Item.Pressed ? _palette.SelectionText : _palette.PrimaryText
                : _palette.DisabledText;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item?.Enabled == false ? _palette.DisabledText : _palette.PrimaryText;
            base.OnRenderArrow(e);
        }

        private sealed class PaletteColorTable : ProfessionalColorTable
        {
            private readonly ThemePalette _palette;

            public PaletteColorTable(ThemePalette palette)
            {
                _palette = palette;
                UseSystemColors = false;
            }

            public override Color ToolStripGradientBegin => _palette.Surface;
            public override Color ToolStripGradientMiddle => _palette.Surface;
            public override Color ToolStripGradientEnd => _palette.Surface;
            public override Color ToolStripBorder => _palette.SubtleBorder;
            public override Color ToolStripDropDownBackground => _palette.RaisedSurface;
            public override Color ToolStripContentPanelGradientBegin => _palette.ApplicationBackground;
            public override Color ToolStripContentPanelGradientEnd => _palette.ApplicationBackground;
            public override Color MenuStripGradientBegin => _palette.Surface;
            public override Color MenuStripGradientEnd => _palette.Surface;
            public override Color StatusStripGradientBegin => _palette.Surface;
            public override Color StatusStripGradientEnd => _palette.Surface;
            public override Color MenuBorder => _palette.Border;
            public override Color MenuItemBorder => _palette.Accent;
            public override Color MenuItemSelected => _palette.Selection;
            public override Color MenuItemSelectedGradientBegin => _palette.Selection;
            public override Color MenuItemSelectedGradientEnd => _palette.Selection;
            public override Color MenuItemPressedGradientBegin => _palette.HoverSurface;
            public override Color MenuItemPressedGradientMiddle => _palette.HoverSurface;
            public override Color MenuItemPressedGradientEnd => _palette.HoverSurface;
            public override Color ButtonSelectedHighlight => _palette.HoverSurface;
            public override Color ButtonSelectedGradientBegin => _palette.HoverSurface;
            public override Color ButtonSelectedGradientMiddle => _palette.HoverSurface;
            public override Color ButtonSelectedGradientEnd => _palette.HoverSurface;
            public override Color ButtonSelectedBorder => _palette.Accent;
            public override Color ButtonPressedGradientBegin => _palette.Selection;
            public override Color ButtonPressedGradientMiddle => _palette.Selection;
            public override Color ButtonPressedGradientEnd => _palette.Selection;
            public override Color ButtonCheckedGradientBegin => _palette.Selection;
            public override Color ButtonCheckedGradientMiddle => _palette.Selection;
            public override Color ButtonCheckedGradientEnd => _palette.Selection;
            public override Color ImageMarginGradientBegin => _palette.RaisedSurface;
            public override Color ImageMarginGradientMiddle => _palette.RaisedSurface;
            public override Color ImageMarginGradientEnd => _palette.RaisedSurface;
            public override Color SeparatorDark => _palette.Border;
            public override Color SeparatorLight => _palette.SubtleBorder;
            public override Color GripDark => _palette.Border;
            public override Color GripLight => _palette.SubtleBorder;
            public override Color CheckBackground => _palette.Selection;
            public override Color CheckSelectedBackground => _palette.Accent;
            public override Color CheckPressedBackground => _palette.Accent;
        }
    }
}

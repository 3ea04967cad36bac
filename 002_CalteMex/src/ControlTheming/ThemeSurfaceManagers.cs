using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ControlTheming
{
    /// <summary>Tool strip panels and containers, which hold menus and tool bars, in the theme's surface.</summary>
    internal static class ThemeHelper
    {
        public static bool ShouldThemeControl(Control control) =>
            control is ToolStripPanel or ToolStripContentPanel or ToolStripContainer;

        /// <summary>A profile theme takes its colours; Regular Windows gets the system ones back.</summary>
        public static void ApplyTheme(Control control, bool isDark, Color surface, Color text, Color accent, Color selection, Color selectionText, bool themed)
        {
            control.BackColor = themed ? surface : SystemColors.Control;
            control.ForeColor = themed ? text : SystemColors.ControlText;
        }
    }

    /// <summary>
    /// Text inputs drawn with a one-pixel border in the theme's input border colour, or with no
    /// border when the theme hides input borders. The original border style comes back on Remove.
    /// </summary>
    internal static class InputBorderStyleManager
    {
        private sealed class State
        {
            public BorderStyle OriginalBorderStyle;
            public Color Border;
            public bool Show;
            public Control? PaintedParent;
        }

        private static readonly ConditionalWeakTable<Control, State> States = new();

        public static bool IsHandledControl(Control control) => control is TextBox or RichTextBox or MaskedTextBox;

        public static void SetActiveProfile(Control control, Color border, bool show)
        {
            if (control is not TextBoxBase box)
                return;
            State state = States.GetValue(control, _ => new State { OriginalBorderStyle = box.BorderStyle });
            state.Border = border;
            state.Show = show;
            box.BorderStyle = show && border.IsEmpty ? state.OriginalBorderStyle : BorderStyle.None;
            Attach(control, state, show && !border.IsEmpty);
        }

        public static void Remove(Control control)
        {
            if (!States.TryGetValue(control, out State? state))
                return;
            Attach(control, state, false);
            if (control is TextBoxBase box)
                box.BorderStyle = state.OriginalBorderStyle;
            States.Remove(control);
        }

        private static void Attach(Control control, State state, bool paint)
        {
            if (state.PaintedParent != null)
            {
                state.PaintedParent.Paint -= OnParentPaint;
                state.PaintedParent.Invalidate();
                state.PaintedParent = null;
            }

            if (paint && control.Parent != null)
            {
                state.PaintedParent = control.Parent;
                control.Parent.Paint += OnParentPaint;
                control.Parent.Invalidate();
            }
        }

        private static void OnParentPaint(object? sender, PaintEventArgs e)
        {
            if (sender is not Control parent)
                return;
            foreach (Control child in parent.Controls)
            {
                if (child.Visible && States.TryGetValue(child, out State? state) && state.Show && ReferenceEquals(state.PaintedParent, parent))
                {
                    using var pen = new Pen(state.Border);
                    Rectangle bounds = child.Bounds;
                    e.Graphics.DrawRectangle(pen, bounds.X - 1, bounds.Y - 1, bounds.Width + 1, bounds.Height + 1);
                }
            }
        }
    }

    /// <summary>
    /// Panels drawn with a one-pixel border in the theme's border colour when the theme shows
    /// panel borders, and without one otherwise. The original border style comes back on Remove.
    /// </summary>
    internal static class ControlPanelBorderStyleManager
    {
        private sealed class State
        {
            public BorderStyle OriginalBorderStyle;
            public Color Border;
            public bool Show;
        }

        private static readonly ConditionalWeakTable<Control, State> States = new();

        public static bool IsHandledControl(Control control) => control is Panel and not TabPage;

        public static void SetActiveProfile(Control control, Color border, bool show)
        {
            if (control is not Panel panel)
                return;
            State state = States.GetValue(control, _ => new State { OriginalBorderStyle = panel.BorderStyle });
            state.Border = border;
            state.Show = show;
            panel.BorderStyle = BorderStyle.None;
            panel.Paint -= OnPaint;
            if (show)
                panel.Paint += OnPaint;
            panel.Invalidate();
        }

        public static void Remove(Control control)
        {
            if (!States.TryGetValue(control, out State? state) || control is not Panel panel)
                return;
            panel.Paint -= OnPaint;
            panel.BorderStyle = state.OriginalBorderStyle;
            States.Remove(control);
            panel.Invalidate();
        }

        private static void OnPaint(object? sender, PaintEventArgs e)
        {
            if (sender is not Panel panel || !States.TryGetValue(panel, out State? state) || !state.Show)
                return;
            using var pen = new Pen(state.Border.IsEmpty ? SystemColors.ControlDark : state.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, panel.ClientSize.Width - 1, panel.ClientSize.Height - 1);
        }
    }
}

/*
 * Resets WinForms controls and tool strip items to the standard Windows system colors for the
 * RegularWindows theme. ApplyTheme(Control) first calls FontOverrides.RestoreFont. It then tests
 * the control against a chain of type patterns, runs the first branch that matches and returns.
 * Controls that match no branch go to ApplyFallback. Several branches and the fallback set fore
 * colors through ApplyForeColor, which uses IsAccentColor and ColorRegistry to decide whether an
 * existing fore color survives. The class has no fields, so one instance can be applied to any
 * number of controls.
 */
using App.Dialogs;
using CalteMex.Theming;
using FreePreview;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ControlTheming
{
    /// <summary>
    /// Stateless IThemeApplicable implementation; the control and tool strip item overloads are
    /// independent, and neither calls the other.
    /// </summary>
    internal sealed class RegularWindowsThemer : IThemeApplicable
    {
        /// <summary>
        /// Constant getter: every call returns CalteMexTheme.RegularWindows whatever has been
        /// themed.
        /// </summary>
        public CalteMexTheme CurrentTheme
        {
            get { return CalteMexTheme.RegularWindows; }
        }

        public void ApplyTheme(Control control)
        {
            // A null control throws here, before any font or color is touched.
            System.ArgumentNullException.ThrowIfNull(control, "control");

            // Runs for every control, including PictureBox and controls that reach the fallback,
            // before any type test.
            FontOverrides.RestoreFont(control);

            // The chain depends on its order, because `is` also matches subclasses, so a derived
            // type must be tested before its base. LinkLabel comes before Label, and TabPage,
            // TableLayoutPanel and FlowLayoutPanel come before Panel. Moving a base test higher
            // would send derived controls into the base branch.
            if (control is MdiClient mdiClient)
            {
                MdiClientThemer.Apply(mdiClient);
                // These assignments run after MdiClientThemer.Apply, so they are the final values
                // of these two properties when this method returns.
                mdiClient.BackColor = System.Drawing.SystemColors.AppWorkspace;
                mdiClient.ForeColor = System.Drawing.SystemColors.ControlText;

                return;
            }

            if (control is Form form)
            {
                form.BackColor = System.Drawing.SystemColors.Control;
                form.ForeColor = System.Drawing.SystemColors.ControlText;
                // The colors are assigned before FormThemer.Apply runs.
                FormThemer.Apply(form, false, false, null, null, null);

                return;
            }

            // MenuStrip, StatusStrip and ContextMenuStrip all derive from ToolStrip and make the
            // same ApplyToolStrip call, so these branches end exactly as the general ToolStrip
            // branch would.
            if (control is MenuStrip menuStrip)
            {
                ApplyToolStrip(menuStrip);

                return;
            }

            if (control is StatusStrip statusStrip)
            {
                ApplyToolStrip(statusStrip);

                return;
            }

            if (control is ContextMenuStrip contextMenuStrip)
            {
                ApplyToolStrip(contextMenuStrip);

                return;
            }

            if (control is ToolStrip toolStrip)
            {
                ApplyToolStrip(toolStrip);

                return;
            }

            if (control is DataGridView dataGridView)
            {
                ApplyDataGridView(dataGridView);

                return;
            }

            if (control is PropertyGrid propertyGrid)
            {
                ApplyPropertyGrid(propertyGrid);

                return;
            }

            if (control is LinkLabel linkLabel)
            {
                // Normal and visited links both use HotTrack, so a visited link looks the same as
                // an unvisited one.
                linkLabel.BackColor = System.Drawing.Color.Transparent;
                linkLabel.ForeColor = System.Drawing.SystemColors.ControlText;
                linkLabel.LinkColor = System.Drawing.SystemColors.HotTrack;
                linkLabel.ActiveLinkColor = System.Drawing.SystemColors.Highlight;
                linkLabel.VisitedLinkColor = System.Drawing.SystemColors.HotTrack;

                return;
            }

            if (control is Label label)
            {
                // A transparent back lets the parent's color show through. The fore color goes
                // through ApplyForeColor, so an accent-colored label can keep its color.
                label.BackColor = System.Drawing.Color.Transparent;
                ApplyForeColor(label, System.Drawing.SystemColors.ControlText);

                return;
            }

            if (control is Button button)
            {
                // With FlatStyle.System the OS draws the button. The FlatAppearance values below
                // matter only under FlatStyle.Flat, and Color.Empty there means no override color.
                button.FlatStyle = FlatStyle.System;
                button.BackColor = System.Drawing.SystemColors.Control;
                button.UseVisualStyleBackColor = true;
                button.ForeColor = System.Drawing.SystemColors.ControlText;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = System.Drawing.SystemColors.ControlDark;
                button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Empty;
                button.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Empty;

                return;
            }

            if (control is CheckBox checkBox)
            {
                checkBox.FlatStyle = FlatStyle.System;
                checkBox.BackColor = Color.Transparent;
                checkBox.UseVisualStyleBackColor = true;
                checkBox.ForeColor = System.Drawing.SystemColors.ControlText;

                return;
            }

            if (control is RadioButton radioButton)
            {
                radioButton.FlatStyle = FlatStyle.System;
                radioButton.BackColor = Color.Transparent;
                radioButton.UseVisualStyleBackColor = true;
                radioButton.ForeColor = System.Drawing.SystemColors.ControlText;

                return;
            }

            if (control is TextBoxBase textBox)
            {
                // The back color depends on ReadOnly and the fore color on Enabled. For example,
                // ReadOnly true with Enabled false gives a Control back and GrayText fore. Both
                // are read once, so a later change to Enabled or ReadOnly keeps the old colors
                // until ApplyTheme runs again.
                textBox.BackColor = textBox.ReadOnly ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.Window;
                textBox.ForeColor = textBox.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is ComboBox comboBox)
            {
                comboBox.BackColor = System.Drawing.SystemColors.Window;
                comboBox.ForeColor = comboBox.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;
                comboBox.FlatStyle = FlatStyle.Standard;

                return;
            }

            // NumericUpDown and DomainUpDown derive from ContainerControl through UpDownBase;
            // handling them here keeps them out of the fallback.
            if (control is NumericUpDown numericUpDown)
            {
                numericUpDown.BackColor = numericUpDown.ReadOnly ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.Window;
                numericUpDown.ForeColor = numericUpDown.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is DomainUpDown domainUpDown)
            {
                domainUpDown.BackColor = domainUpDown.ReadOnly ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.Window;
                domainUpDown.ForeColor = domainUpDown.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is ListBox listBox)
            {
                listBox.BackColor = System.Drawing.SystemColors.Window;
                listBox.ForeColor = listBox.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is ListView listView)
            {
                listView.BackColor = System.Drawing.SystemColors.Window;
                listView.ForeColor = listView.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is TreeView treeView)
            {
                treeView.BackColor = System.Drawing.SystemColors.Window;
                treeView.ForeColor = treeView.Enabled ? System.Drawing.SystemColors.WindowText : System.Drawing.SystemColors.GrayText;
                // Tree connector lines use GrayText, matching the fore color of a disabled tree.
                treeView.LineColor = System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is DateTimePicker dateTimePicker)
            {
                dateTimePicker.BackColor = System.Drawing.SystemColors.Window;
                dateTimePicker.ForeColor = System.Drawing.SystemColors.WindowText;
                // These properties color the drop-down calendar, separately from the BackColor and
                // ForeColor of the edit box above.
                dateTimePicker.CalendarMonthBackground = System.Drawing.SystemColors.Window;
                dateTimePicker.CalendarForeColor = System.Drawing.SystemColors.WindowText;
                dateTimePicker.CalendarTitleBackColor = System.Drawing.SystemColors.ActiveCaption;
                dateTimePicker.CalendarTitleForeColor = System.Drawing.SystemColors.ActiveCaptionText;
                dateTimePicker.CalendarTrailingForeColor = System.Drawing.SystemColors.GrayText;

                return;
            }

            if (control is MonthCalendar monthCalendar)
            {
                monthCalendar.BackColor = System.Drawing.SystemColors.Window;
                monthCalendar.ForeColor = System.Drawing.SystemColors.WindowText;
                monthCalendar.TitleBackColor = System.Drawing.SystemColors.ActiveCaption;
                monthCalendar.TitleForeColor = System.Drawing.SystemColors.ActiveCaptionText;
                monthCalendar.TrailingForeColor = System.Drawing.SystemColors.GrayText;

                return;
            }

            // TabPage derives from Panel, so this test must stay above the Panel branch.
            if (control is TabPage tabPage)
            {
                tabPage.BackColor = System.Drawing.SystemColors.Control;
                tabPage.UseVisualStyleBackColor = true;
                tabPage.ForeColor = System.Drawing.SystemColors.ControlText;

                return;
            }

            if (control is TabControl tabControl)
            {
                // Detach runs before the colors are set, so these assignments follow whatever that
                // call does.
                TabControlThemer.Detach(tabControl);
                tabControl.BackColor = System.Drawing.SystemColors.Control;
                tabControl.ForeColor = System.Drawing.SystemColors.ControlText;

                return;
            }

            if (control is GroupBox groupBox)
            {
                groupBox.BackColor = System.Drawing.SystemColors.Control;
                ApplyForeColor(groupBox, System.Drawing.SystemColors.ControlText);

                return;
            }

            if (control is SplitContainer splitContainer)
            {
                splitContainer.BackColor = System.Drawing.SystemColors.Control;
                splitContainer.ForeColor = System.Drawing.SystemColors.ControlText;
                // Panel1 and Panel2 are separate child controls, so each gets its own back color
                // here.
                splitContainer.Panel1.BackColor = System.Drawing.SystemColors.Control;
                splitContainer.Panel2.BackColor = System.Drawing.SystemColors.Control;

                return;
            }

            if (control is TableLayoutPanel tableLayoutPanel)
            {
                tableLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
                ApplyForeColor(tableLayoutPanel, System.Drawing.SystemColors.ControlText);

                return;
            }

            if (control is FlowLayoutPanel flowLayoutPanel)
            {
                flowLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
                ApplyForeColor(flowLayoutPanel, System.Drawing.SystemColors.ControlText);

                return;
            }

            // Catches every Panel subclass not taken by the TabPage, TableLayoutPanel and
            // FlowLayoutPanel branches above.
            if (control is Panel panel)
            {
                panel.BackColor = System.Drawing.SystemColors.Control;
                ApplyForeColor(panel, System.Drawing.SystemColors.ControlText);

                return;
            }

            if (control is UserControl userControl)
            {
                // Gives the same colors ApplyFallback would give a UserControl, which is a
                // ContainerControl.
                userControl.BackColor = System.Drawing.SystemColors.Control;
                ApplyForeColor(userControl, System.Drawing.SystemColors.ControlText);

                return;
            }

            if (control is ProgressBar progressBar)
            {
                progressBar.BackColor = System.Drawing.SystemColors.Control;
                // Highlight is the fill color the bar is given here.
                progressBar.ForeColor = System.Drawing.SystemColors.Highlight;

                return;
            }

            // A PictureBox keeps its own colors: it gets only the font restore and skips the
            // fallback.
            if (control is PictureBox)
            {
                return;
            }

            // Any control not matched above gets the generic treatment.
            ApplyFallback(control);
        }

        /// <summary>
        /// Themes one tool strip item. A null item throws before anything changes.
        /// </summary>
        public void ApplyTheme(ToolStripItem item)
        {
            System.ArgumentNullException.ThrowIfNull(item, "item");

            // Disabled items get GrayText. Enabled is read once, so a later toggle does not
            // recolor the item.
            item.ForeColor = item.Enabled ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.GrayText;
            // Color.Empty clears any explicit back color on the item, so it no longer overrides
            // the owning strip.
            item.BackColor = System.Drawing.Color.Empty;

            ToolStripTextBox textBox = item as ToolStripTextBox;

            if (textBox != null)
            {
                textBox.TextBox.BackColor = System.Drawing.SystemColors.Window;
                textBox.TextBox.ForeColor = System.Drawing.SystemColors.WindowText;
                // The hosted TextBox is a separate control and needs its own colors. This branch
                // returns, so the combo box check is skipped.
                textBox.TextBox.BorderStyle = BorderStyle.Fixed3D;

                return;
            }

            ToolStripComboBox comboBox = item as ToolStripComboBox;

            // Reached only when the item is not a ToolStripTextBox; any other item type keeps just
            // the fore and back colors set above.
            if (comboBox != null)
            {
                comboBox.ComboBox.BackColor = System.Drawing.SystemColors.Window;
                comboBox.ComboBox.ForeColor = System.Drawing.SystemColors.WindowText;
                comboBox.ComboBox.FlatStyle = FlatStyle.Standard;
            }
        }

        private static void ApplyToolStrip(ToolStrip toolStrip)
        {
            // System render mode installs the system renderer in place of any custom renderer set
            // earlier on the strip.
            toolStrip.RenderMode = ToolStripRenderMode.System;
            toolStrip.BackColor = System.Drawing.SystemColors.Control;
            toolStrip.ForeColor = System.Drawing.SystemColors.ControlText;
        }

        private static void ApplyDataGridView(DataGridView grid)
        {
            // While visual styles are active, header styles are drawn by the theme and the header
            // cell colors below are ignored; they show when visual styles are off.
            grid.EnableHeadersVisualStyles = true;
            grid.BorderStyle = BorderStyle.Fixed3D;
            // BackgroundColor fills the area of the grid not covered by cells or rows.
            grid.BackgroundColor = System.Drawing.SystemColors.AppWorkspace;
            grid.ForeColor = System.Drawing.SystemColors.WindowText;
            grid.GridColor = System.Drawing.SystemColors.ControlDark;
            grid.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            grid.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            grid.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            grid.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            grid.RowsDefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            grid.RowsDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            grid.RowsDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            grid.RowsDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            // Alternating rows get the same colors as normal rows, so no banding appears.
            grid.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            grid.AlternatingRowsDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            // Header selection colors equal the normal header colors, so selecting a cell never
            // highlights its headers.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Control;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            grid.RowHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            grid.RowHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Control;
            grid.RowHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.ControlText;
        }

        private static void ApplyPropertyGrid(PropertyGrid propertyGrid)
        {
            propertyGrid.BackColor = System.Drawing.SystemColors.Control;
            propertyGrid.ForeColor = System.Drawing.SystemColors.ControlText;
            propertyGrid.ViewBackColor = System.Drawing.SystemColors.Window;
            propertyGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
            propertyGrid.ViewBorderColor = System.Drawing.SystemColors.ControlDark;
            propertyGrid.CategoryForeColor = System.Drawing.SystemColors.ControlText;
            propertyGrid.CommandsBackColor = System.Drawing.SystemColors.Control;
            propertyGrid.CommandsForeColor = System.Drawing.SystemColors.ControlText;
            propertyGrid.CommandsBorderColor = System.Drawing.SystemColors.ControlDark;
            propertyGrid.HelpBackColor = System.Drawing.SystemColors.Control;
            propertyGrid.HelpForeColor = System.Drawing.SystemColors.ControlText;
            propertyGrid.HelpBorderColor = System.Drawing.SystemColors.ControlDark;
            // LineColor matches the Control back color, so grid lines blend with the category
            // rows.
            propertyGrid.LineColor = System.Drawing.SystemColors.Control;
        }

        private static void ApplyFallback(Control control)
        {
            // ApplyForeColor runs for every fallback control, whether or not its back color is
            // changed below.
            ApplyForeColor(control, System.Drawing.SystemColors.ControlText);

            // ContainerControl derives from ScrollableControl, so the second test alone decides.
            // Only scrollable controls get a Control back color; all others keep the back color
            // they had.
            if (control is ContainerControl || control is ScrollableControl)
            {
                control.BackColor = System.Drawing.SystemColors.Control;
            }
        }

        private static void ApplyForeColor(Control control, Color foreColor)
        {
            // The fore color is replaced unless it is an accent color that ColorRegistry does not
            // contain. For example, Color.Black is not an accent, so it is replaced. Color.Red is
            // an accent, so it is kept, unless ColorRegistry contains it. A disabled control
            // always gets GrayText, whatever color was passed.
            if (!IsAccentColor(control.ForeColor) || ColorRegistry.ContainsColor(control.ForeColor))
            {
                control.ForeColor = control.Enabled ? foreColor : System.Drawing.SystemColors.GrayText;
            }
        }

        private static bool IsAccentColor(Color color)
        {
            // Empty and system colors are never accents, so colors set earlier from SystemColors
            // are always overwritten.
            if (color.IsEmpty || color.IsSystemColor)
            {
                return false;
            }

            // These named neutral colors are rejected explicitly. Any other color must pass the
            // saturation test below.
            if (color == Color.Black || color == Color.White || color == Color.Gray || color == Color.DimGray || color == Color.DarkGray || color == Color.LightGray || color == Color.Gainsboro)
            {
                return false;
            }

            // HSL saturation runs from 0 to 1. Color.Red (255,0,0) scores 1.0 and Color.SteelBlue
            // (70,130,180) about 0.44, so both are accents. Color.Silver scores 0, so it is not.
            return color.GetSaturation() >= 0.2f;
        }
    }
}

/*
 * Restyles WinForms controls and tool strip items from the current theme profile. Each ApplyTheme
 * call reads the profile anew, turns it into a palette, applies the font and clears leftover
 * images or rounding. It then walks a chain of type checks in which the first match styles the
 * control and returns. Because of this, subclasses must be tested before their bases: TabPage,
 * TableLayoutPanel and FlowLayoutPanel come before Panel, and CheckedListBox before ListBox.
 * Controls that match no branch fall through to a default fore color, plus a surface background
 * when they are containers. Helper predicates decide whether an existing fore color is kept and
 * whether a control counts as a title.
 */
using FreePreview;
using App.Dialogs;
using System;
using System.Collections.Generic; using System.Drawing; using System.Text.Json;
namespace ControlTheming { internal sealed class ThemeApplier : IThemeApplicable {
    /// <summary>
    /// Read through CurrentTheme on each access, so it reports whatever the provider returns at
    /// that moment.
    /// </summary>
    private readonly Func<CalteMex.Theming.CalteMexTheme> _idProvider;
    /// <summary>
    /// Called once per ApplyTheme and handed to TabControlThemer, so tab painting follows later
    /// profile changes.
    /// </summary>
    private readonly Func<CalteMex.Theming.ThemeProfile> _profileProvider;
    public ThemeApplier(Func<CalteMex.Theming.CalteMexTheme> idProvider,Func<CalteMex.Theming.ThemeProfile> profileProvider){_idProvider=idProvider??throw new ArgumentNullException(nameof(idProvider));_profileProvider=profileProvider??throw new ArgumentNullException(nameof(profileProvider));}
    public CalteMex.Theming.CalteMexTheme CurrentTheme=>_idProvider();
    public void ApplyTheme(System.Windows.Forms.Control control){ArgumentNullException.ThrowIfNull(control);
        var profile=_profileProvider();var palette=ThemePalette.FromProfile(profile);
        FontOverrides.ApplyFontFamily(control,profile.FontFamily);
        // UserControl and MdiClient are skipped here because their own branches below either apply
        // an image or remove it.
        if(!(control is System.Windows.Forms.UserControl||control is System.Windows.Forms.MdiClient))ThemeImages.RemoveThemeImage(control);
        // This runs before the type dispatch, so a control rounded under an earlier theme loses
        // its rounding. Branches only reapply rounding when UseRoundedCorners is set.
        if(!palette.UseRoundedCorners)RoundedButtonStyler.RemoveRounding(control);
        // A blank or whitespace image path means a flat workspace color. Any other path applies
        // the image with its resolved layout, passing the workspace color along with it.
        if(control is System.Windows.Forms.MdiClient mdiClient){mdiClient.ForeColor=palette.PrimaryText;MdiClientThemer.ApplyWorkspaceBorder(mdiClient,palette.MdiWorkspaceBorder);if(string.IsNullOrWhiteSpace(profile.MdiBackgroundImagePath)){ThemeImages.RemoveThemeImage(mdiClient);mdiClient.BackColor=palette.MdiWorkspace;}else{ThemeImages.ApplyMdiThemeImage(mdiClient,profile.MdiBackgroundImagePath,ThemeImages.ResolveThemeLayout(profile.MdiBackgroundImagePath,profile.MdiBackgroundLayout),palette.MdiWorkspace);}return;}
        // MDI container forms get a separate border color. Rounding from RoundedButtonStyler is
        // always removed from the form, even though the window frame itself may be rounded.
        if(control is System.Windows.Forms.Form form){form.BackColor=palette.ApplicationBackground;form.ForeColor=palette.PrimaryText;var borderColor=form.IsMdiContainer?palette.MdiFormBorder:palette.WindowBorder;FormThemer.ApplyWindowFrame(form,palette.IsDark,palette.UseRoundedCorners,borderColor,palette.ApplicationBackground,palette.PrimaryText);RoundedButtonStyler.RemoveRounding(form);return;}
        // MenuStrip, StatusStrip, ContextMenuStrip and plain ToolStrip all derive from ToolStrip
        // and receive the same treatment.
        if(control is System.Windows.Forms.MenuStrip menuStrip){ApplyToolStrip(menuStrip,palette);return;}
        if(control is System.Windows.Forms.StatusStrip statusStrip){ApplyToolStrip(statusStrip,palette);return;}
        if(control is System.Windows.Forms.ContextMenuStrip contextMenuStrip){ApplyToolStrip(contextMenuStrip,palette);return;}
        if(control is System.Windows.Forms.ToolStrip toolStrip){ApplyToolStrip(toolStrip,palette);return;}
        if(control is System.Windows.Forms.DataGridView grid){ApplyDataGridView(grid,palette);return;}
        if(control is System.Windows.Forms.PropertyGrid propertyGrid){ApplyPropertyGrid(propertyGrid,palette);return;}
        // Only a neutral background is made transparent; a link label with a deliberate colored
        // background keeps it.
        if(control is System.Windows.Forms.LinkLabel linkLabel){if(IsNeutralColor(linkLabel.BackColor))linkLabel.BackColor=Color.Transparent;linkLabel.ForeColor=palette.PrimaryText;linkLabel.LinkColor=palette.LinkColor;linkLabel.ActiveLinkColor=palette.AccentBright;linkLabel.VisitedLinkColor=palette.SecondaryText;return;}
        // A title-like label overrides the default fore color set just before it with accent text
        // on a raised surface, rounded to 14.
        if(control is System.Windows.Forms.Label label){label.BackColor=Color.Transparent;ApplyDefaultForeColor(label,palette.PrimaryText,palette.DisabledText);if(palette.UseRoundedCorners&&IsTitleLike(label)){label.BackColor=palette.RaisedSurface;label.ForeColor=palette.Accent;RoundedButtonStyler.ApplyRounding(label,14);}return;}
        if(control is System.Windows.Forms.Button button){ApplyButton(button,palette);return;}
        if(control is System.Windows.Forms.CheckBox checkBox){checkBox.FlatStyle=System.Windows.Forms.FlatStyle.Flat;checkBox.BackColor=Color.Transparent;checkBox.UseVisualStyleBackColor=false;checkBox.FlatAppearance.BorderColor=palette.Border;checkBox.ForeColor=checkBox.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        if(control is System.Windows.Forms.RadioButton radioButton){radioButton.FlatStyle=System.Windows.Forms.FlatStyle.Flat;radioButton.BackColor=Color.Transparent;radioButton.UseVisualStyleBackColor=false;radioButton.FlatAppearance.BorderColor=palette.Border;radioButton.ForeColor=radioButton.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        // TextBoxBase covers both TextBox and RichTextBox. Read-only boxes get their own surface
        // so they look different from editable ones.
        if(control is System.Windows.Forms.TextBoxBase textBox){textBox.BackColor=textBox.ReadOnly?palette.ReadOnlySurface:palette.InputSurface;textBox.ForeColor=textBox.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        if(control is System.Windows.Forms.ComboBox comboBox){comboBox.BackColor=palette.InputSurface;comboBox.ForeColor=comboBox.Enabled?palette.PrimaryText:palette.DisabledText;comboBox.FlatStyle=System.Windows.Forms.FlatStyle.Flat;return;}
        if(control is System.Windows.Forms.NumericUpDown numericUpDown){numericUpDown.BackColor=numericUpDown.ReadOnly?palette.ReadOnlySurface:palette.InputSurface;numericUpDown.ForeColor=numericUpDown.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        if(control is System.Windows.Forms.DomainUpDown domainUpDown){domainUpDown.BackColor=domainUpDown.ReadOnly?palette.ReadOnlySurface:palette.InputSurface;domainUpDown.ForeColor=domainUpDown.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        if(control is System.Windows.Forms.CheckedListBox checkedListBox){ApplyListBox(checkedListBox,palette);return;}
        if(control is System.Windows.Forms.ListBox listBox){ApplyListBox(listBox,palette);return;}
        if(control is System.Windows.Forms.ListView listView){listView.BackColor=palette.InputSurface;listView.ForeColor=listView.Enabled?palette.PrimaryText:palette.DisabledText;return;}
        if(control is System.Windows.Forms.TreeView treeView){treeView.BackColor=palette.InputSurface;treeView.ForeColor=treeView.Enabled?palette.PrimaryText:palette.DisabledText;treeView.LineColor=palette.Border;return;}
        if(control is System.Windows.Forms.DateTimePicker dateTimePicker){dateTimePicker.BackColor=palette.InputSurface;dateTimePicker.ForeColor=palette.PrimaryText;dateTimePicker.CalendarMonthBackground=palette.InputSurface;dateTimePicker.CalendarForeColor=palette.PrimaryText;dateTimePicker.CalendarTitleBackColor=palette.Accent;dateTimePicker.CalendarTitleForeColor=palette.OnAccentText;dateTimePicker.CalendarTrailingForeColor=palette.DisabledText;return;}
        if(control is System.Windows.Forms.MonthCalendar monthCalendar){monthCalendar.BackColor=palette.Surface;monthCalendar.ForeColor=palette.PrimaryText;monthCalendar.TitleBackColor=palette.Accent;monthCalendar.TitleForeColor=palette.OnAccentText;monthCalendar.TrailingForeColor=palette.DisabledText;return;}
        if(control is System.Windows.Forms.TabPage tabPage){tabPage.BackColor=palette.Surface;tabPage.UseVisualStyleBackColor=false;tabPage.ForeColor=palette.PrimaryText;return;}
        // The profile provider is passed instead of the palette, so tabs repaint with the profile
        // in force at paint time. Calling this again on a re-theme is harmless because Attach
        // replaces its handler instead of stacking it.
        if(control is System.Windows.Forms.TabControl tabControl){tabControl.BackColor=palette.ApplicationBackground;tabControl.ForeColor=palette.PrimaryText;TabControlThemer.Attach(tabControl,_profileProvider); return; }
        if(control is System.Windows.Forms.GroupBox groupBox){groupBox.BackColor=palette.Surface;ApplyDefaultForeColor(groupBox,palette.SecondaryText,palette.DisabledText);return;}
        if(control is System.Windows.Forms.SplitContainer splitContainer){splitContainer.BackColor=palette.ApplicationBackground;splitContainer.ForeColor=palette.PrimaryText;splitContainer.Panel1.BackColor=palette.Surface;splitContainer.Panel2.BackColor=palette.Surface;return;}
        if(control is System.Windows.Forms.TableLayoutPanel tableLayoutPanel){tableLayoutPanel.BackColor=palette.Surface;ApplyDefaultForeColor(tableLayoutPanel,palette.PrimaryText,palette.DisabledText);ApplyTitleStyle(tableLayoutPanel,palette);return;}
        if(control is System.Windows.Forms.FlowLayoutPanel flowLayoutPanel){flowLayoutPanel.BackColor=palette.Surface;ApplyDefaultForeColor(flowLayoutPanel,palette.PrimaryText,palette.DisabledText);ApplyTitleStyle(flowLayoutPanel,palette);return;}
        if(control is System.Windows.Forms.Panel panel){panel.BackColor=palette.Surface;ApplyDefaultForeColor(panel,palette.PrimaryText,palette.DisabledText);ApplyTitleStyle(panel,palette);return;}
        // A texture is used only when the profile enables it and gives a non-blank path. Otherwise
        // any image is removed and a plain surface is set.
        if(control is System.Windows.Forms.UserControl userControl){ApplyDefaultForeColor(userControl,palette.PrimaryText,palette.DisabledText);if(profile.UseTextureOnUserControls&&!string.IsNullOrWhiteSpace(profile.TextureImagePath)){ThemeImages.ApplyThemeImage(userControl,profile.TextureImagePath,profile.TextureLayout,palette.Surface,profile.FitTextureToControl);return;}ThemeImages.RemoveThemeImage(userControl);userControl.BackColor=palette.Surface;return;}
        if(control is System.Windows.Forms.ProgressBar progressBar){progressBar.BackColor=palette.InputSurface;progressBar.ForeColor=palette.Accent;return;}
        if(control is System.Windows.Forms.TrackBar trackBar){trackBar.BackColor=palette.Surface;trackBar.ForeColor=palette.Accent;return;}
        // PictureBox keeps its own colors, but the font, image and rounding steps above have
        // already run on it.
        if(control is System.Windows.Forms.PictureBox)return;
        // Fallback for unmatched types. Only ContainerControl or ScrollableControl descendants get
        // a background, so simple custom controls keep theirs.
        ApplyDefaultForeColor(control,palette.PrimaryText,palette.DisabledText);if(control is System.Windows.Forms.ContainerControl||control is System.Windows.Forms.ScrollableControl)control.BackColor=palette.Surface;}
    /// <summary>
    /// Setting BackColor to Color.Empty clears any explicit item background. Hosted TextBox and
    /// ComboBox items are styled through their inner controls, which the item's own colors do not
    /// reach.
    /// </summary>
    public void ApplyTheme(System.Windows.Forms.ToolStripItem item){ArgumentNullException.ThrowIfNull(item);var palette=ThemePalette.FromProfile(_profileProvider());item.ForeColor=item.Enabled?palette.PrimaryText:palette.DisabledText;item.BackColor=Color.Empty;if(item is System.Windows.Forms.ToolStripTextBox toolStripTextBox){toolStripTextBox.TextBox.BackColor=palette.InputSurface;toolStripTextBox.TextBox.ForeColor=palette.PrimaryText;toolStripTextBox.TextBox.BorderStyle=System.Windows.Forms.BorderStyle.FixedSingle;return;}if(item is System.Windows.Forms.ToolStripComboBox toolStripComboBox){toolStripComboBox.ComboBox.BackColor=palette.InputSurface;toolStripComboBox.ComboBox.ForeColor=palette.PrimaryText;toolStripComboBox.ComboBox.FlatStyle=System.Windows.Forms.FlatStyle.Flat;return;}}
    /// <summary>
    /// The renderer is built around a palette snapshot, so a theme change only reaches the strip
    /// through another ApplyTheme call.
    /// </summary>
    private static void ApplyToolStrip(System.Windows.Forms.ToolStrip toolStrip,ThemePalette palette){toolStrip.Renderer=new ThemeToolStripRenderer(palette);toolStrip.BackColor=palette.Surface;toolStrip.ForeColor=palette.PrimaryText;}
    /// <summary>
    /// With rounded corners the flat border is set to 0, and the rounded style gets radius 10, an
    /// accent color and width 1. Without them the border is 1 pixel and any earlier rounding is
    /// removed.
    /// </summary>
    private static void ApplyButton(System.Windows.Forms.Button button,ThemePalette palette){button.FlatStyle=System.Windows.Forms.FlatStyle.Flat;button.UseVisualStyleBackColor=false;button.BackColor=palette.RaisedSurface;button.ForeColor=button.Enabled?palette.PrimaryText:palette.DisabledText;button.FlatAppearance.BorderColor=palette.Accent;button.FlatAppearance.BorderSize=palette.UseRoundedCorners?0:1;button.FlatAppearance.MouseOverBackColor=palette.HoverSurface;button.FlatAppearance.MouseDownBackColor=palette.Selection;if(palette.UseRoundedCorners){RoundedButtonStyler.ApplyButtonStyle(button,10,palette.Accent,1f,default(Color?));return;}RoundedButtonStyler.RemoveRounding(button);}
    private static void ApplyListBox(System.Windows.Forms.ListBox listBox,ThemePalette palette){listBox.BackColor=palette.InputSurface;listBox.ForeColor=listBox.Enabled?palette.PrimaryText:palette.DisabledText;}
    /// <summary>
    /// EnableHeadersVisualStyles must be false, or the header cell styles set below are ignored in
    /// favor of the system visual style. Row and alternating-row styles are both set so striping
    /// uses AlternatingSurface.
    /// </summary>
    private static void ApplyDataGridView(System.Windows.Forms.DataGridView grid,ThemePalette palette){grid.EnableHeadersVisualStyles=false;grid.BackgroundColor=palette.ApplicationBackground;grid.BorderStyle=System.Windows.Forms.BorderStyle.FixedSingle;grid.ForeColor=palette.PrimaryText;grid.GridColor=palette.SubtleBorder;grid.DefaultCellStyle.BackColor=palette.InputSurface;grid.DefaultCellStyle.ForeColor=palette.PrimaryText;grid.DefaultCellStyle.SelectionBackColor=palette.Selection;grid.DefaultCellStyle.SelectionForeColor=palette.SelectionText;grid.RowsDefaultCellStyle.BackColor=palette.InputSurface;grid.RowsDefaultCellStyle.ForeColor=palette.PrimaryText;grid.RowsDefaultCellStyle.SelectionBackColor=palette.Selection;grid.RowsDefaultCellStyle.SelectionForeColor=palette.SelectionText;grid.AlternatingRowsDefaultCellStyle.BackColor=palette.AlternatingSurface;grid.AlternatingRowsDefaultCellStyle.ForeColor=palette.PrimaryText;grid.AlternatingRowsDefaultCellStyle.SelectionBackColor=palette.Selection;grid.AlternatingRowsDefaultCellStyle.SelectionForeColor=palette.SelectionText;grid.ColumnHeadersDefaultCellStyle.BackColor=palette.HeaderSurface;grid.ColumnHeadersDefaultCellStyle.ForeColor=palette.PrimaryText;grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=palette.HeaderSurface;grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=palette.SelectionText;grid.RowHeadersDefaultCellStyle.BackColor=palette.RaisedSurface;grid.RowHeadersDefaultCellStyle.ForeColor=palette.SecondaryText;grid.RowHeadersDefaultCellStyle.SelectionBackColor=palette.Selection;grid.RowHeadersDefaultCellStyle.SelectionForeColor=palette.SelectionText;}
    private static void ApplyPropertyGrid(System.Windows.Forms.PropertyGrid propertyGrid,ThemePalette palette){propertyGrid.BackColor=palette.Surface;propertyGrid.ForeColor=palette.PrimaryText;propertyGrid.ViewBackColor=palette.InputSurface;propertyGrid.ViewForeColor=palette.PrimaryText;propertyGrid.ViewBorderColor=palette.Border;propertyGrid.CategoryForeColor=palette.Accent;propertyGrid.CommandsBackColor=palette.Surface;propertyGrid.CommandsForeColor=palette.PrimaryText;propertyGrid.CommandsBorderColor=palette.Border;propertyGrid.HelpBackColor=palette.Surface;propertyGrid.HelpForeColor=palette.PrimaryText;propertyGrid.HelpBorderColor=palette.Border;propertyGrid.LineColor=palette.SubtleBorder;}
    /// <summary>
    /// A vivid fore color is kept as deliberate styling unless ColorRegistry contains it, in which
    /// case it is replaced like any other. For example, Color.Gray has saturation 0, so it is not
    /// vivid and is replaced. Color.Red has hue 0, saturation 1 and brightness 0.5, so it is vivid
    /// and kept unless registered.
    /// </summary>
    private static void ApplyDefaultForeColor(System.Windows.Forms.Control control,Color enabledColor,Color disabledColor){if(!IsVividColor(control.ForeColor)||ColorRegistry.ContainsColor(control.ForeColor))control.ForeColor=control.Enabled?enabledColor:disabledColor;}
    /// <summary>
    /// Applies only when rounded corners are on and the control looks like a title. The control
    /// gets a raised surface with radius 14.
    /// </summary>
    private static void ApplyTitleStyle(System.Windows.Forms.Control control,ThemePalette palette){if(palette.UseRoundedCorners&&IsTitleLike(control)){control.BackColor=palette.RaisedSurface;RoundedButtonStyler.ApplyRounding(control,14);}}
    /// <summary>
    /// The size gate needs a height from 20 to 100 and a width of at least 50. Name, accessible
    /// name, string Tag and label text are joined, with null parts adding nothing, and searched
    /// case-insensitively. For example, a panel named "headerPanel", 40 high and 300 wide,
    /// qualifies.
    /// </summary>
    private static bool IsTitleLike(System.Windows.Forms.Control control){if(control.Height<20||control.Height>100||control.Width<50)return false;var text=control.Name+" "+control.AccessibleName+" "+(control.Tag as string)+" "+(control as System.Windows.Forms.Label)?.Text;return ContainsAny(text,"title","header","caption","sectiontitle","section header");}
    /// <summary>
    /// Empty, transparent and system colors count as neutral, along with the listed named grays,
    /// white and black.
    /// </summary>
    private static bool IsNeutralColor(Color color){if(color.IsEmpty||color==Color.Transparent||color.IsSystemColor)return true;return color==Color.White||color==Color.Black||color==Color.Gray||color==Color.DimGray||color==Color.DarkGray||color==Color.LightGray||color==Color.Gainsboro;}
    /// <summary>
    /// A color is vivid only with saturation of at least 0.38 and brightness of at least 0.18. Its
    /// hue must also fall in the red-orange band (up to 45 or from 330) or the green band (75 to
    /// 165). For example, Color.Blue has hue 240, so it is not vivid and gets replaced by the theme
    /// color.
    /// </summary>
    private static bool IsVividColor(Color color){if(color.IsEmpty||color.IsSystemColor)return false;var hue=color.GetHue();var saturation=color.GetSaturation();var brightness=color.GetBrightness();if(saturation<0.38f||brightness<0.18f)return false;return hue<=45f||hue>=330f||hue>=75f&&hue<=165f;}
    /// <summary>
    /// Substring match with ordinal case-insensitive comparison, returning on the first candidate
    /// found.
    /// </summary>
    private static bool ContainsAny(string text,params string[] candidates){foreach(var candidate in candidates)if(text.Contains(candidate,StringComparison.OrdinalIgnoreCase))return true;return false;}
} }

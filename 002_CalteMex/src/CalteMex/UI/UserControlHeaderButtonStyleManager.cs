/*
 * Sizes and colours small header command buttons for WinForms user controls. Every styling path
 * first calls ApplySharedGeometry, which gives a fixed 34×30 size, the message-box font and no tab
 * stop. Apply then takes colours from the active theme palette, or returns the button to system
 * drawing when no palette is active. ApplyToTitleBar instead derives every colour from the label
 * beside the button. ApplyColors switches the button to flat drawing and either hands the corners
 * to RoundedButtonStyler or removes rounding. The two Create methods build a button anchored
 * top-right and style it at once through Apply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Theming;
using FreePreview;

namespace CalteMex.UI
{
    /// <summary>
    /// Reusable same-size UserControl header command buttons. This service owns fixed
    /// geometry, borderless painting and explicit colours for header actions.
    /// </summary>
    public static class UserControlHeaderButtonStyleManager
    {
        /// <summary>
        /// ButtonWidth and ButtonHeight feed StandardSize, which ApplySharedGeometry assigns to
        /// every button styled here.
        /// </summary>
        public const int ButtonWidth = 34;
        public const int ButtonHeight = 30;
        public const int ButtonSpacing = 6;
        public const int HorizontalCellMargin = 2;

        /// <summary>
        /// Builds a new 34 by 30 Size on each read.
        /// </summary>
        public static Size StandardSize
        {
            get { return new Size(ButtonWidth, ButtonHeight); }
        }

        /// <summary>Creates a WinForms-compatible action button using the shared size.</summary>
        public static Button CreateFullScreenButton(string name, string accessibleName)
        {
            return CreateButton(name, "⛶", accessibleName);
        }

        /// <summary>Creates WinForms' context-help toggle glyph with the shared size.</summary>
        public static Button CreateContextualHelpButton(string name, string accessibleName)
        {
            return CreateButton(name, "?", accessibleName);
        }

        /// <summary>Styles an independently hosted command button.</summary>
        public static void Apply(Button button)
        {
            if (button == null)
                throw new ArgumentNullException(nameof(button));

            ApplySharedGeometry(button);
            // Enabled is read only once, here, so a button enabled or disabled later keeps its old
            // text colour until Apply runs again.
            if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette colors))
            {
                ApplyColors(
                    button,
                    colors.RaisedSurface,
                    button.Enabled ? colors.PrimaryText : colors.DisabledText,
                    colors.Accent,
                    colors.HoverSurface,
                    colors.Selection,
                    colors.UseRoundedCorners);
                return;
            }

            // With no active palette, rounded painting is undone and the button goes back to
            // system-drawn visual styles. The flat settings below are reset so that a later switch
            // to flat drawing does not keep theme colours.
            RoundedButtonStyler.RemoveRounding(button);
            button.FlatStyle = FlatStyle.System;
            button.BackColor = SystemColors.Control;
            button.ForeColor = SystemColors.ControlText;
            button.UseVisualStyleBackColor = true;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = SystemColors.ControlDark;
            button.FlatAppearance.MouseOverBackColor = Color.Empty;
            button.FlatAppearance.MouseDownBackColor = Color.Empty;
        }

        /// <summary>
        /// Styles one button placed beside its header title. It inherits the title
        /// label's concrete colours instead of the system button palette.
        /// </summary>
        public static void ApplyToTitleBar(Button button, Label titleLabel)
        {
            if (button == null) throw new ArgumentNullException(nameof(button));
            if (titleLabel == null) throw new ArgumentNullException(nameof(titleLabel));

            ApplicationThemeManager.PreserveCustomAppearance(button);
            ApplySharedGeometry(button);
            Color backColor = titleLabel.BackColor;
            Color foreColor = titleLabel.ForeColor;

            // Rounded corners follow the palette flag only when a palette is active. Otherwise the
            // button stays square with a 1-pixel flat border.
            bool roundedButtons = ApplicationThemeManager.TryGetActivePalette(out ThemePalette colors) &&
                colors.UseRoundedCorners;
            // These move the label background 12% and 22% toward its text colour. With a white
            // background and black text, hover is 255×0.88 = 224.4, giving (224,224,224). Pressed
            // is 255×0.78 = 198.9, giving (199,199,199).
            Color hoverColor = Blend(backColor, foreColor, 0.12);
            Color downColor = Blend(backColor, foreColor, 0.22);
            // Despite its name, this holds the plain label text colour while the button is
            // enabled. A disabled button gets a colour about halfway, for example 255×0.52 =
            // 132.6, giving 133 on white.
            Color disabledColor = button.Enabled
                ? foreColor
                : Blend(backColor, foreColor, 0.48);
            // The label's text colour also serves as the border. The label background is passed a
            // second time as the corner mask colour.
            ApplyColors(
                button,
                backColor,
                disabledColor,
                foreColor,
                hoverColor,
                downColor,
                roundedButtons,
                backColor);
        }

        /// <summary>
        /// AutoSize is turned off so the assigned Size is not recalculated from the glyph. TabStop
        /// false keeps these buttons out of the keyboard tab order.
        /// </summary>
        private static void ApplySharedGeometry(Button button)
        {
            button.AutoSize = false;
            button.Size = StandardSize;
            button.Font = SystemFonts.MessageBoxFont;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.TabStop = false;
            button.Cursor = Cursors.Default;
        }

        /// <summary>
        /// When rounded, the flat border is set to 0 and the border colour with width 1f is handed
        /// to RoundedButtonStyler instead. Otherwise the button keeps a 1-pixel flat border and any
        /// rounding is removed. Apply leaves cornerMaskColor null.
        /// </summary>
        private static void ApplyColors(
            Button button,
            Color backColor,
            Color foreColor,
            Color borderColor,
            Color overColor,
            Color downColor,
            bool useRoundedCorners,
            Color? cornerMaskColor = null)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.FlatAppearance.BorderColor = borderColor;
            button.FlatAppearance.BorderSize = useRoundedCorners ? 0 : 1;
            button.FlatAppearance.MouseOverBackColor = overColor;
            button.FlatAppearance.MouseDownBackColor = downColor;

            if (useRoundedCorners)
            {
                RoundedButtonStyler.ApplyButtonStyle(
                    button,
                    10,
                    borderColor,
                    1f,
                    cornerMaskColor);
            }
            else
            {
                RoundedButtonStyler.RemoveRounding(button);
            }
        }

        /// <summary>
        /// Does a per-channel linear mix with alpha forced to 255, so input alpha is ignored.
        /// Amount is clamped to 0..1, where 0 returns the background and 1 the foreground. Each
        /// result is a weighted average of two bytes, so it stays within 0..255.
        /// </summary>
        private static Color Blend(Color background, Color foreground, double amount)
        {
            amount = Math.Clamp(amount, 0, 1);
            double inverse = 1 - amount;
            return Color.FromArgb(
                255,
                (int)Math.Round((background.R * inverse) + (foreground.R * amount)),
                (int)Math.Round((background.G * inverse) + (foreground.G * amount)),
                (int)Math.Round((background.B * inverse) + (foreground.B * amount)));
        }

        /// <summary>
        /// Anchoring top-right keeps the button at the right edge when its parent widens. Apply
        /// picks palette or system colours at creation time.
        /// </summary>
        private static Button CreateButton(string name, string text, string accessibleName)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                AccessibleName = accessibleName,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Apply(button);
            return button;
        }
    }
}

/*
 * Builds a top-docked banner with an introduction line above a bold "Best fit" line. It also reads
 * saved settings, on every access to ShouldShow, to decide whether the banner should appear.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalteMex.UI;

public static class FeatureIntroductionBanner
{
    /// <summary>
    /// Also used as the minimum height so docking cannot squeeze the banner smaller.
    /// </summary>
    public const int PreferredHeight = 82;

    public static bool ShouldShow
    {
        get
        {
            try
            {
                return AppSettingsStore.Load().ShowLargeFormIntroductions;
            }
            catch
            {
                return true; // Always show the banner if we can't read the preference
            }
        }
    }

    public static Control Create(string introduction, string bestFit)
    {
        var root = new Panel
        {
            Dock = DockStyle.Top,
            Height = PreferredHeight,
            MinimumSize = new Size(0, PreferredHeight),
            Padding = new Padding(12, 8, 12, 8),
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Feature introduction",
            AccessibleDescription = introduction,
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        // Of the 82 − 8 − 8 = 66 pixels inside the padding, the best-fit row takes 22 and the
        // introduction row takes what remains, less the border.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));

        var introductionLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = introduction,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            UseMnemonic = false,
        };

        var bestFitLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = $"Best fit: {bestFit}",
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            UseMnemonic = false,
        };

        layout.Controls.Add(introductionLabel, 0, 0);
        layout.Controls.Add(bestFitLabel, 0, 1);
        root.Controls.Add(layout);
        return root;
    }

}

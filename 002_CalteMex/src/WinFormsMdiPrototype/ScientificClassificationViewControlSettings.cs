/*
 * Holds layout values, dropdown-size settings, per-rank data paths and label texts as mutable
 * properties whose defaults come from their initializers. Normalize repairs the instance in place:
 * null strings and out-of-range numbers are replaced, and any value that passes its check is left
 * alone. CreateDefault builds an instance and normalizes it before returning it.
 */
namespace WinFormsMdiPrototype;

public sealed class ScientificClassificationViewControlSettings
{
    public int ComboMaxDropDownItems { get; set; } = 12;
    public bool ComboIntegralHeight { get; set; }
    public string TaxonomyPath { get; set; } = string.Empty;
    public string KingdomsPath { get; set; } = string.Empty;
    public string PhylaPath { get; set; } = string.Empty;
    public string ClassesPath { get; set; } = string.Empty;
    public string OrdersPath { get; set; } = string.Empty;
    public string FamiliesPath { get; set; } = string.Empty;
    public string GeneraPath { get; set; } = string.Empty;
    public string SpeciesPath { get; set; } = string.Empty;
    public int LeftLabel { get; set; } = 18;
    public int LeftCombo { get; set; } = 120;
    public int Top { get; set; } = 18;
    public int RowHeight { get; set; } = 34;
    public int ComboWidth { get; set; } = 260;
    public int ComboHeight { get; set; } = 27;
    public int LabelVerticalOffset { get; set; } = 6;
    public int ControlWidth { get; set; } = 420;
    public int ControlHeight { get; set; } = 275;
    public string KingdomLabelText { get; set; } = "Kingdom";
    public string PhylumLabelText { get; set; } = "Phylum";
    public string ClassLabelText { get; set; } = "Class";
    public string OrderLabelText { get; set; } = "Order";
    public string FamilyLabelText { get; set; } = "Family";
    public string GenusLabelText { get; set; } = "Genus";
    public string SpeciesLabelText { get; set; } = "Species";

    public static ScientificClassificationViewControlSettings CreateDefault()
    {
        var settings = new ScientificClassificationViewControlSettings();
        settings.Normalize();
        return settings;
    }

    public void Normalize()
    {
        // Zero or negative counts fall back to 12; any positive count is kept.
        if (ComboMaxDropDownItems <= 0)
            ComboMaxDropDownItems = 12;

        // TaxonomyPath is repaired first because each per-rank path below copies it when null. In
        // the opposite order, a null TaxonomyPath would be copied as null.
        if (TaxonomyPath == null)
            TaxonomyPath = string.Empty;

        // A null rank path inherits TaxonomyPath, so KingdomsPath null with TaxonomyPath "data"
        // becomes "data". An empty string is kept as it is.
        if (KingdomsPath == null)
            KingdomsPath = TaxonomyPath;

        if (PhylaPath == null)
            PhylaPath = TaxonomyPath;

        if (ClassesPath == null)
            ClassesPath = TaxonomyPath;

        if (OrdersPath == null)
            OrdersPath = TaxonomyPath;

        if (FamiliesPath == null)
            FamiliesPath = TaxonomyPath;

        if (GeneraPath == null)
            GeneraPath = TaxonomyPath;

        if (SpeciesPath == null)
            SpeciesPath = TaxonomyPath;

        // Positions accept zero and reset only negatives, whereas the size checks below reject
        // zero too: Top 0 stays 0, but RowHeight 0 becomes 34.
        if (LeftLabel < 0)
            LeftLabel = 18;

        if (LeftCombo < 0)
            LeftCombo = 120;

        if (Top < 0)
            Top = 18;

        if (RowHeight <= 0)
            RowHeight = 34;

        if (ComboWidth <= 0)
            ComboWidth = 260;

        if (ComboHeight <= 0)
            ComboHeight = 27;

        if (LabelVerticalOffset < 0)
            LabelVerticalOffset = 6;

        if (ControlWidth <= 0)
            ControlWidth = 420;

        if (ControlHeight <= 0)
            ControlHeight = 275;

        // Only null label texts are restored; an empty string passes unchanged.
        if (KingdomLabelText == null)
            KingdomLabelText = "Kingdom";

        if (PhylumLabelText == null)
            PhylumLabelText = "Phylum";

        if (ClassLabelText == null)
            ClassLabelText = "Class";

        if (OrderLabelText == null)
            OrderLabelText = "Order";

        if (FamilyLabelText == null)
            FamilyLabelText = "Family";

        if (GenusLabelText == null)
            GenusLabelText = "Genus";

        if (SpeciesLabelText == null)
            SpeciesLabelText = "Species";
    }
}

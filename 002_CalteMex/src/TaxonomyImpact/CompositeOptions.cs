/*
 * Holds one export's settings, from output kind and path to page layout, image format and label
 * styles, as a single immutable value.
 */
using System.Runtime.CompilerServices;

namespace TaxonomyImpact
{
    /// <summary>
    /// Each parameter becomes an init-only property, and equality compares all eleven values, so
    /// changed settings need a with-expression copy.
    /// </summary>
    internal sealed record CompositeOptions(
        ExportOutputKind OutputKind,
        string OutputPath,
        SnapshotImageFormat ImageFormat,
        DateFormatLength IdStyle,
        TaxonLabelMode DescriptionStyle,
        PageOrientation Orientation,
        bool IncludeScaleBar,
        bool StretchImages,
        string CustomText,
        int Columns,
        double LeftBinderMarginInches
    );
}

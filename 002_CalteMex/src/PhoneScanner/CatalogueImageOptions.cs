namespace TaxonomyImpact
{
    /// <summary>Image file format of catalogue page snapshots.</summary>
    internal enum SnapshotImageFormat
    {
        Png,
        Jpeg
    }

    /// <summary>Page orientation of a specimen catalogue.</summary>
    internal enum PageOrientation
    {
        Portrait,
        Landscape
    }
}

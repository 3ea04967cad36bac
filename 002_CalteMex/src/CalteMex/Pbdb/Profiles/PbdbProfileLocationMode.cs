namespace CalteMex.Pbdb.Profiles
{
    /// <summary>How a saved PBDB profile query describes its area.</summary>
    public enum PbdbProfileLocationMode
    {
        PoliticalRegion,
        GpsRadius,
        BoundingBox
    }
}

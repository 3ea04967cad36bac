namespace CalteMex.Licensing
{
    /// <summary>
    /// Metadata describing CalteMex feature availability and commercial edition requirements.
    /// </summary>
    public sealed record FeatureDefinition(
        CalteMexFeature Feature,
        string DisplayName,
        string Description,
        CalteMexEdition RequiredEdition,
        FeaturePreviewCapability PreviewCapability,
        FeatureDowngradeBehavior DowngradeBehavior,
        int HelpContextId)
    {
        /// <summary>
        /// Gets the stable feature identifier.
        /// </summary>
        public CalteMexFeature Feature { get; init; } = Feature;

        /// <summary>
        /// Gets the user-facing feature name.
        /// </summary>
        public string DisplayName { get; init; } = DisplayName;

        /// <summary>
        /// Gets the user-facing feature description.
        /// </summary>
        public string Description { get; init; } = Description;

        /// <summary>
        /// Gets the minimum CalteMex edition required for the feature.
        /// </summary>
        public CalteMexEdition RequiredEdition { get; init; } = RequiredEdition;

        /// <summary>
        /// Gets preview support metadata for the feature.
        /// </summary>
        public FeaturePreviewCapability PreviewCapability { get; init; } = PreviewCapability;

        /// <summary>
        /// Gets the downgrade behaviour used when a licence no longer grants the feature.
        /// </summary>
        public FeatureDowngradeBehavior DowngradeBehavior { get; init; } = DowngradeBehavior;

        /// <summary>
        /// Gets the feature's canonical Help context identifier.
        /// </summary>
        public int HelpContextId { get; init; } = HelpContextId;
    }
}

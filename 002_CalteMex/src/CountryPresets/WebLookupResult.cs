namespace CountryPresets
{
    /// <summary>
    /// What a web lookup found for one taxon name: the Knowledge Graph entity and description,
    /// a Wikipedia link, and the outcome of a Google results-page (AI overview) read.
    /// </summary>
    public sealed class WebLookupResult
    {
        public string Taxon { get; set; } = string.Empty;

        public string? GoogleEntityName { get; set; }

        public string? GoogleShortDescription { get; set; }

        /// <summary>
        /// The description found, or "ERROR: " and the message when the lookup failed.
        /// </summary>
        public string? Description { get; set; }

        public string? WikipediaUrl { get; set; }

        public double? ResultScore { get; set; }

        public string? GoogleAiOverviewDescription { get; set; }

        public string? GoogleHtmlStatusMessage { get; set; }

        public bool GoogleHtmlBlockedOrUnexpected { get; set; }

        public bool GoogleUserVerificationRequired { get; set; }

        /// <summary>
        /// True when an entity, a description (not an error) or a link was found.
        /// </summary>
        public bool Found =>
            !string.IsNullOrWhiteSpace(GoogleEntityName)
            || !string.IsNullOrWhiteSpace(WikipediaUrl)
            || (!string.IsNullOrWhiteSpace(Description) && !Description!.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
    }
}

namespace CalteMex.UI
{
    /// <summary>
    /// The built-in work profiles. ProfileCatalog turns each into a "builtin:" definition and
    /// SectionCatalog.Defaults holds its default sections. Basic is the name older preference files
    /// used for the starting profile.
    /// </summary>
    public enum UserProfile
    {
        Basic,
        Beginner,
        SeriousCollector,
        RockMineralCollector,
        Museum,
        MuseumRegistrarCollectionsManager,
        Research,
        Seller,
        Educator,
        FieldCollector,
        PrepConservationSpecialist,
        InsuranceAssetInventory,
        ExhibitionCurator,
        K12Teacher,
        CitizenScienceContributor,
        Paleoartist,
        BulkDigitization,
        TradeSwapMeet,
        TaxonomyEnthusiast,
        Geologist,
        Administrator
    }

    /// <summary>
    /// Raised by the profile selector when the user applies a profile.
    /// </summary>
    public sealed class ProfileSelectedEventArgs : EventArgs
    {
        public ProfileSelectedEventArgs(ProfileDefinition profile)
        {
            Profile = profile;
        }

        public ProfileDefinition Profile { get; }
    }
}

namespace CalteMex.Geology.Domain;

/// <summary>
/// Name and description of one geology profile.
/// </summary>
public sealed class GeologyProfileMetadata
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public DateTimeOffset? ModifiedAtUtc { get; set; }
}

/// <summary>
/// One geology profile: the controlled units, ages, lithologies, environments, localities,
/// paleocoordinates, references and sources that specimen and site records pick from.
/// </summary>
public sealed class GeologyCatalog
{
    public GeologyProfileMetadata Profile { get; set; } = new();

    public List<GeologicalUnit> GeologicalUnits { get; set; } = new();

    public List<StratigraphicAge> StratigraphicAges { get; set; } = new();

    public List<Lithology> Lithologies { get; set; } = new();

    public List<DepositionalEnvironment> Environments { get; set; } = new();

    public List<GeologicalLocality> Localities { get; set; } = new();

    public List<PaleocoordinateRecord> Paleocoordinates { get; set; } = new();

    public List<GeologicalReference> References { get; set; } = new();

    public List<GeologySource> Sources { get; set; } = new();

    /// <summary>
    /// Fills missing lists, gives a blank profile name the given name (or "Default"), and trims
    /// IDs, names and ID lists. Records are neither added nor removed, so problems such as a
    /// blank ID remain for the validator to report.
    /// </summary>
    public void Normalize(string? profileName)
    {
        Profile ??= new GeologyProfileMetadata();
        if (string.IsNullOrWhiteSpace(Profile.Name))
        {
            Profile.Name = string.IsNullOrWhiteSpace(profileName) ? "Default" : profileName!.Trim();
        }
        else
        {
            Profile.Name = Profile.Name.Trim();
        }

        GeologicalUnits = Clean(GeologicalUnits);
        StratigraphicAges = Clean(StratigraphicAges);
        Lithologies = Clean(Lithologies);
        Environments = Clean(Environments);
        Localities = Clean(Localities);
        Paleocoordinates = Clean(Paleocoordinates);
        References = Clean(References);
        Sources = Clean(Sources);

        foreach (GeologyRecordBase record in EnumerateRecords())
        {
            record.Normalize();
        }
    }

    /// <summary>
    /// Every record of every section, section by section.
    /// </summary>
    public IEnumerable<GeologyRecordBase> EnumerateRecords()
    {
        return ((IEnumerable<GeologyRecordBase>?)GeologicalUnits ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(StratigraphicAges ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(Lithologies ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(Environments ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(Localities ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(Paleocoordinates ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(References ?? Enumerable.Empty<GeologyRecordBase>())
            .Concat(Sources ?? Enumerable.Empty<GeologyRecordBase>());
    }

    private static List<T> Clean<T>(List<T>? records) where T : GeologyRecordBase =>
        (records ?? new List<T>()).Where(record => record is not null).ToList();
}

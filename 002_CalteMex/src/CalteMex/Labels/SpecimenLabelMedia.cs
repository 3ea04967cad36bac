namespace CalteMex.Labels;

/// <summary>What a label template prints on. Stored in template JSON by name.</summary>
public enum SpecimenLabelMedia
{
    PlainPaper,
    Cardstock,
    AverySheet
}

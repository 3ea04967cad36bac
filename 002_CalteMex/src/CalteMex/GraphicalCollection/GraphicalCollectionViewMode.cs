namespace CalteMex.GraphicalCollection;

/// <summary>The hierarchy a graphical collection tab groups specimens by.</summary>
public enum GraphicalCollectionViewMode
{
    Taxonomy,
    GeologicalTime,
    Stratigraphy,
    Localities
}

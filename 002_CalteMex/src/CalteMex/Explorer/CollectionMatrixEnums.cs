namespace CalteMex.Explorer;

/// <summary>A geological (row) or taxonomic (column) level the matrix can group by.</summary>
public enum CollectionMatrixDimension
{
    Era,
    Period,
    Epoch,
    Formation,
    Phylum,
    Class,
    Order,
    Family,
    Genus
}

/// <summary>What a matrix cell counts.</summary>
public enum CollectionMatrixCountMode
{
    Specimens,
    DistinctTaxa
}

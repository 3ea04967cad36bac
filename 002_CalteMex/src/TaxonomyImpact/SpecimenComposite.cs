using System;
using System.Collections.Generic;
using System.Drawing;

namespace TaxonomyImpact;

/// <summary>
/// One specimen image with its record identity, taxon and caption text.
/// </summary>
internal sealed class Specimen2 : IDisposable
{
    /// <summary>
    /// The specimen owns the bitmap; disposing the specimen disposes the image.
    /// </summary>
    public Specimen2(string identifier, string taxon, string description, Bitmap image)
    {
        Identifier = identifier;
        Taxon = taxon;
        Description = description;
        Image = image;
    }

    public string Identifier { get; }

    public string Taxon { get; }

    public string Description { get; }

    public Bitmap Image { get; }

    public void Dispose() => Image.Dispose();
}

/// The built sheets plus the identities that could not be rasterized, so a caller can surface a partial set honestly.
internal sealed record SpecimenCompositeBuildResult(string OutputPath, int IncludedCount, IReadOnlyList<string> SkippedRecords, IReadOnlyList<string> OutputPaths);

/// Ready-to-lay-out inputs plus the identities that could not be opened.
internal sealed class SpecimenCollection : IDisposable
{
    /// <summary>
    /// The collection owns its items; Dispose disposes every specimen and its bitmap.
    /// SkippedRecords holds only identities and needs no cleanup.
    /// </summary>
    public SpecimenCollection(IReadOnlyList<Specimen2> items, IReadOnlyList<string> skippedRecords)
    {
        Items = items;
        SkippedRecords = skippedRecords;
    }

    public IReadOnlyList<Specimen2> Items { get; }

    public IReadOnlyList<string> SkippedRecords { get; }

    public void Dispose()
    {
        foreach (var item in Items)
        {
            item.Dispose();
        }
    }
}

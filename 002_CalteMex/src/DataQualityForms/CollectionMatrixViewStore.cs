/*
 * Holds the explorer's persisted state: a format version, the list of named saved views, and the
 * last matrix settings used for each collection, with the time of their last update.
 */
using System;
using System.Collections.Generic;
using CalteMex.Explorer;

namespace DataQualityForms;

internal sealed class SavedViewRecord
{
    public Guid CollectionId { get; set; }

    public CollectionMatrixViewState State { get; set; } = new();

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

internal sealed class ExplorerStateDocument
{
    public int FormatVersion { get; set; } = 1;

    public List<CollectionMatrixSavedView> SavedViews { get; set; } = [];

    public List<SavedViewRecord> LastViews { get; set; } = [];
}

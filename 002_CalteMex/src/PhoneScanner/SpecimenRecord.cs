using System;

namespace PhoneScanner
{
    /// <summary>
    /// The location-relevant view of one specimen file, as FossilIndex reads it: identity and the
    /// location_tracking state.
    /// </summary>
    internal sealed record SpecimenRecord(
        string Path,
        Guid SpecimenId,
        string InventoryNumber,
        string RecordTitle,
        Guid? HomeLocationId,
        Guid? CurrentLocationId,
        string LocationStatus,
        DateTimeOffset? LocationSince,
        DateTimeOffset? ExpectedReturnDate);
}

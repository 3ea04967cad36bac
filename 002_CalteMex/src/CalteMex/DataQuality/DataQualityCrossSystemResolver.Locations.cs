/*
 * Fills location-reference and loan fields for data-quality rules. Loading reads the location
 * catalogue when either the Locations or the Loans scope is set, because a loan's destination name
 * comes from it. The loan catalogue is read only for the Loans scope. Enrichment then writes
 * "Valid", "Inactive" or "Missing" for the current and home locations, and loan details for the
 * record's active loan. Blank IDs produce empty values, so rules that depend on those fields do
 * not apply.
 */
using System.Globalization;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.LocationTracking;

namespace CalteMex.DataQuality;

/// <summary>Location reference status and loan fields, from the collection's location and loan catalogues.</summary>
public sealed partial class DataQualityCrossSystemResolver
{
    private readonly Dictionary<Guid, CollectionLocation> _locations = new();
    private readonly Dictionary<Guid, CollectionLoan> _loans = new();

    partial void LoadLocationsAndLoans(CollectionPaths paths, CancellationToken cancellationToken)
    {
        // Locations are needed by the loan destination check as well.
        if ((_scope & (DataQualityCrossSystemScope.Locations | DataQualityCrossSystemScope.Loans)) != 0)
        {
            // The indexer assignment means a later entry with the same ID replaces an earlier one.
            foreach (CollectionLocation location in new CollectionLocationStore(paths).Load().Locations)
                _locations[location.Id] = location;
        }

        // Cancellation is checked between the two catalogue loads.
        cancellationToken.ThrowIfCancellationRequested();
        if ((_scope & DataQualityCrossSystemScope.Loans) != 0)
        {
            foreach (CollectionLoan loan in new CollectionLoanStore(paths).Load().Loans)
                _loans[loan.LoanId] = loan;
        }
    }

    partial void EnrichLocationsAndLoans(DataQualityRecordContext context)
    {
        if ((_scope & DataQualityCrossSystemScope.Locations) != 0)
        {
            context.SetValue("Location.CurrentReferenceStatus", LocationStatus(context.GetValue("Location.CurrentLocationId")));
            context.SetValue("Location.HomeReferenceStatus", LocationStatus(context.GetValue("Location.HomeLocationId")));
        }
        if ((_scope & DataQualityCrossSystemScope.Loans) != 0)
            EnrichLoan(context);
    }

    /// <summary>An empty ID gives an empty status, so rules about unassigned records do not apply.</summary>
    private string LocationStatus(string idText)
    {
        if (string.IsNullOrWhiteSpace(idText))
            return string.Empty;
        // Example: text that is not a GUID, or a GUID not in the catalogue, gives "Missing". A
        // known location that is not active gives "Inactive".
        if (!Guid.TryParse(idText, out Guid id) || !_locations.TryGetValue(id, out CollectionLocation? location))
            return "Missing";
        return location.Active ? "Valid" : "Inactive";
    }

    private void EnrichLoan(DataQualityRecordContext context)
    {
        string loanText = context.GetValue("Location.ActiveLoanId");
        // A record with no active loan gets no loan fields at all.
        if (string.IsNullOrWhiteSpace(loanText))
            return;
        // An unparseable or unknown loan ID sets only Loan.Exists to "No".
        if (!Guid.TryParse(loanText, out Guid loanId) || !_loans.TryGetValue(loanId, out CollectionLoan? loan))
        {
            context.SetValue("Loan.Exists", "No");
            return;
        }

        context.SetValue("Loan.Exists", "Yes");
        context.SetValue("Loan.Status", loan.Status);
        // The result is also "No" when the record has no unique ID.
        context.SetValue("Loan.ContainsSpecimen", context.UniqueId is { } id && loan.SpecimenIds.Contains(id) ? "Yes" : "No");
        // The destination name comes from the catalogue when its ID is known there. Otherwise the
        // stored path snapshot is used.
        context.SetValue("Loan.Destination", loan.DestinationLocationId.HasValue
            ? (_locations.TryGetValue(loan.DestinationLocationId.Value, out CollectionLocation? destination) ? destination.Name : loan.DestinationPathSnapshot)
            : loan.DestinationPathSnapshot);
        // The result is empty when the loan has no destination ID or the current location is not a
        // GUID.
        context.SetValue("Loan.DestinationMatchesCurrentLocation",
            loan.DestinationLocationId.HasValue && Guid.TryParse(context.GetValue("Location.CurrentLocationId"), out Guid current)
                ? (current == loan.DestinationLocationId.Value ? "Yes" : "No")
                : string.Empty);
        context.SetValue("Loan.ResponsiblePerson", loan.ResponsiblePerson);
        // Dates use ISO yyyy-MM-dd; a missing date passes null.
        context.SetValue("Loan.SentDate", loan.SentDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        context.SetValue("Loan.ExpectedReturnDate", loan.ExpectedReturnDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        context.SetValue("Loan.ReturnedDate", loan.ReturnedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}

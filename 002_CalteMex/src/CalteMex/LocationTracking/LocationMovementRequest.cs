/*
 * A plain data holder for a request to move something to a location, with settable properties and
 * no validation of its own.
 */
using System;

namespace CalteMex.LocationTracking
{
    public sealed class LocationMovementRequest
    {
        public Guid? DestinationLocationId { get; set; }

        public string Reason { get; set; }
        public string Note { get; set; }

        public DateTimeOffset? ExpectedReturnDate { get; set; }
        public DateTimeOffset? MovedAt { get; set; }

        public bool SetAsHomeLocation { get; set; }

        public Guid? LoanId { get; set; }

        /// <summary>
        /// Unless the caller sets it, a request carries "Permanent"; nothing here checks the string
        /// against other values.
        /// </summary>
        public string MovementType { get; set; } = "Permanent";
    }
}

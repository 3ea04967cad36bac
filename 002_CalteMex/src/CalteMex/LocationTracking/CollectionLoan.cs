using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// A research, exhibition or external-custody loan of one or more specimens.
/// </summary>
public sealed class CollectionLoan
{
    [JsonPropertyName("loan_id")]
    public Guid LoanId { get; set; }

    [JsonPropertyName("loan_number")]
    public string LoanNumber { get; set; } = string.Empty;

    /// <summary>One of <see cref="CollectionLoanStatuses.All"/>.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Draft";

    [JsonPropertyName("purpose")]
    public string? Purpose { get; set; }

    [JsonPropertyName("responsible_person")]
    public string? ResponsiblePerson { get; set; }

    [JsonPropertyName("contact_email")]
    public string? ContactEmail { get; set; }

    [JsonPropertyName("contact_phone")]
    public string? ContactPhone { get; set; }

    [JsonPropertyName("destination_location_id")]
    public Guid? DestinationLocationId { get; set; }

    [JsonPropertyName("destination_path_snapshot")]
    public string? DestinationPathSnapshot { get; set; }

    [JsonPropertyName("sent_date")]
    public DateTimeOffset? SentDate { get; set; }

    [JsonPropertyName("expected_return_date")]
    public DateTimeOffset? ExpectedReturnDate { get; set; }

    [JsonPropertyName("returned_date")]
    public DateTimeOffset? ReturnedDate { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("specimen_ids")]
    public List<Guid> SpecimenIds { get; set; } = new();
}

public sealed class CollectionLoanCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("loans")]
    public List<CollectionLoan> Loans { get; set; } = new();
}

public static class CollectionLoanStatuses
{
    public static readonly string[] All = { "Draft", "Active", "Returned", "Cancelled" };
}

using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>
/// Stores the collection's loan records in one schema-versioned JSON ledger.
/// </summary>
public sealed class CollectionLoanStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public CollectionLoanStore(CollectionPaths paths) : this(paths.CollectionLoansFile) { }

    public CollectionLoanStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A loan ledger path is required.", nameof(path));

        _path = Path.GetFullPath(path);
    }

    public CollectionLoanCatalog Load()
    {
        // A missing, unreadable or blank file gives an empty catalog instead of an error.
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new CollectionLoanCatalog();

        var catalog = JsonSerializer.Deserialize<CollectionLoanCatalog>(json, JsonOptions)
            ?? new CollectionLoanCatalog();
        catalog.Loans ??= [];
        foreach (var loan in catalog.Loans)
            loan.SpecimenIds ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(CollectionLoanCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        CollectionMutationGuard.Demand("change collection loans");
        catalog.Loans ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);

        if (catalog.Loans.Any(static loan => loan.LoanId == Guid.Empty))
            throw new InvalidDataException("Every loan requires an ID.");
        if (catalog.Loans.GroupBy(static loan => loan.LoanId).Any(static group => group.Count() > 1))
            throw new InvalidDataException("Loan IDs must be unique.");

        foreach (var loan in catalog.Loans)
            loan.SpecimenIds = (loan.SpecimenIds ?? []).Where(static id => id != Guid.Empty).Distinct().ToList();

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions));
    }

    /// <summary>
    /// A null or empty id finds nothing.
    /// </summary>
    public CollectionLoan? Find(Guid? loanId)
        => loanId is null || loanId == Guid.Empty
            ? null
            : Load().Loans.FirstOrDefault(loan => loan.LoanId == loanId.Value);
}

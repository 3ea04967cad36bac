/*
 * Stores per-record exceptions to data-quality rules in one indented JSON file and answers whether
 * a rule is waived for a given record. Load and Save both run Normalize, so every entry read back
 * or written has an ID, trimmed text and slash-separated relative paths. Add, Revoke and Review
 * each reload the whole set, change one entry and write the whole set back; apart from the file
 * path, no state is held between calls. The static queries work on an already loaded list and
 * match a record through SameTarget, which prefers the specimen's unique ID and otherwise falls
 * back to the relative record path.
 */
using System.IO;
using System.Text.Json;
using CalteMex.Licensing;
using CalteMex.Security;

namespace CalteMex.DataQuality;

public sealed class DataQualityExceptionStore
{
    /// <summary>
    /// A null naming policy writes each JSON key exactly as the C# property is named.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;


    public DataQualityExceptionStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A data-quality exceptions path is required.", nameof(path));
        // The path is made absolute once, so later directory checks and shared-store calls all see
        // the same full path even if the working directory changes.
        _path = System.IO.Path.GetFullPath(path);
    }


    /// <summary>The collection's own exceptions file, beside its rules file.</summary>
    public DataQualityExceptionStore(Collections.CollectionPaths paths)
        : this(paths.DataQualityExceptionsFile)
    {
    }

    public string Path => _path;

    public DataQualityExceptionSet Load()
    {
        // If the file's own folder is missing but its parent exists, the collection has no
        // exceptions folder yet: the missing version is recorded with the shared store and an
        // empty set is returned without attempting a read.
        string directory = System.IO.Path.GetDirectoryName(_path)!;
        if (!string.IsNullOrWhiteSpace(directory)
            && !Directory.Exists(directory))
        {
            string parent = System.IO.Path.GetDirectoryName(directory)!;
            if (!string.IsNullOrWhiteSpace(parent)
                && Directory.Exists(parent))
            {
                Storage.SharedJsonFileStore.TrackMissingVersion(_path);
                return new DataQualityExceptionSet();
            }
        }

        // A missing, unreadable or blank file gives an empty set; malformed JSON still throws from
        // Deserialize.
        if (!Storage.SharedJsonFileStore.TryReadText(
                _path,
                out string json)
            || string.IsNullOrWhiteSpace(json))
            return new DataQualityExceptionSet();

        DataQualityExceptionSet set = JsonSerializer.Deserialize<DataQualityExceptionSet>(json, JsonOptions) ?? new DataQualityExceptionSet();
        Normalize(set);
        return set;
    }

    public void Save(DataQualityExceptionSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The caller's set is normalized in place before it is serialized.
        Normalize(set);

        // Creates the folder and any missing parents before writing.
        string? directory = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        string json = JsonSerializer.Serialize(set, JsonOptions);
        Storage.SharedJsonFileStore.WriteJsonText(
            _path,
            json);
    }

    public DataQualityRuleException Add(
        Guid ruleId,
        DataQualityRecordContext record,
        string inventoryNumber,
        string reason,
        string createdBy,
        DateTime? expiresUtc = null,
        bool requiresApproval = false,
        Guid? institutionalPolicyId = null)
    {
        if (ruleId == Guid.Empty)
            throw new ArgumentException("A rule ID is required.", nameof(ruleId));

        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException(
                "An exception reason is required.");

        // When the institutional policy feature is available and a policy covers this rule, that
        // policy's approval flag and ID replace whatever the caller passed.
        if (FeatureManager.IsAvailable(
                CalteMexFeature.InstitutionalDataQualityPolicy))
        {
            InstitutionalDataQualityPolicy? institutional =
                new InstitutionalDataQualityPolicyStore()
                    .FindPolicyByRule(ruleId);
            if (institutional != null)
            {
                requiresApproval =
                    institutional.RequireExceptionApproval;
                institutionalPolicyId = institutional.PolicyId;
            }
        }

        DataQualityExceptionSet set = Load();
        // A matching entry for the same rule and target that is not revoked, not rejected and not
        // yet expired is returned instead of adding a duplicate. Pending entries count, so
        // repeating a request while one awaits review returns the pending entry unchanged.
        DataQualityRuleException? existing = set.Exceptions.FirstOrDefault(x => x.RuleId == ruleId && !x.RevokedUtc.HasValue && x.ApprovalStatus != DataQualityExceptionApprovalStatus.Rejected && (!x.ExpiresUtc.HasValue || x.ExpiresUtc.Value > DateTime.UtcNow) && SameTarget(x, record));
        if (existing != null)
            return existing;

        // ToUniversalTime treats a Local or Unspecified expiry as local time; a Utc value is kept
        // as is.
        DataQualityRuleException entry = new()
        {
            RuleId = ruleId,
            SpecimenUniqueId = record.UniqueId,
            RecordRelativePath = NormalizeRelativePath(
                record.RelativeRecordPath),
            InventoryNumberSnapshot = (
                inventoryNumber ?? string.Empty).Trim(),
            Reason = reason.Trim(),
            CreatedBy = (createdBy ?? string.Empty).Trim(),
            CreatedUtc = DateTime.UtcNow,
            ExpiresUtc = expiresUtc?.ToUniversalTime(),
            ApprovalStatus = requiresApproval
                ? DataQualityExceptionApprovalStatus.Pending
                : DataQualityExceptionApprovalStatus.NotRequired,
            InstitutionalPolicyId = institutionalPolicyId
        };
        set.Exceptions.Add(entry);
        Save(set);
        return entry;
    }

    /// <summary>
    /// Returns false for an unknown ID or an entry that is already revoked, so the first
    /// revocation's time, user and reason are never overwritten.
    /// </summary>
    public bool Revoke(Guid exceptionId, string revokedBy, string reason = "")
    {
        DataQualityExceptionSet set = Load();
        DataQualityRuleException? entry = set.Exceptions.FirstOrDefault(
            x => x.ExceptionId == exceptionId);
        if (entry == null || entry.RevokedUtc.HasValue)
            return false;

        entry.RevokedUtc = DateTime.UtcNow;
        entry.RevokedBy = (revokedBy ?? string.Empty).Trim();
        entry.RevocationReason = (reason ?? string.Empty).Trim();
        Save(set);
        return true;
    }

    public bool Review(
        Guid exceptionId,
        bool approve,
        string reviewedBy,
        string note = "")
    {
        DataQualityExceptionSet set = Load();
        DataQualityRuleException? entry = set.Exceptions.FirstOrDefault(
            x => x.ExceptionId == exceptionId);
        // Only pending, unrevoked entries can be reviewed; any other case returns false without
        // saving.
        if (entry == null
            || entry.RevokedUtc.HasValue
            || entry.ApprovalStatus
               != DataQualityExceptionApprovalStatus.Pending)
            return false;
        // An entry tied to an institutional policy needs both an entitlement to administer that
        // feature and an administrator session; if either is missing, the method throws with the
        // entitlement message appended.
        if (entry.InstitutionalPolicyId.HasValue)
        {
            EntitlementDecision decision =
                EntitlementAuthorization.Evaluate(
                    CalteMexFeature
                        .InstitutionalDataQualityPolicy,
                    EntitlementOperation.Administer);
            if (!decision.IsAllowed
                || !CalteMexSession.IsAdministrator)
            {
                throw new UnauthorizedAccessException(
                    "An Institutional license and Administrator role are required to approve or reject institutional-policy exceptions. "
                    + decision.Message);
            }
        }

        entry.ApprovalStatus = approve
            ? DataQualityExceptionApprovalStatus.Approved
            : DataQualityExceptionApprovalStatus.Rejected;
        entry.ReviewedUtc = DateTime.UtcNow;
        entry.ReviewedBy = (reviewedBy ?? string.Empty).Trim();
        entry.ReviewNote = (note ?? string.Empty).Trim();
        Save(set);
        return true;
    }

    /// <summary>
    /// True while any unrevoked pending entry for this rule targets the record, regardless of its
    /// expiry date.
    /// </summary>
    public static bool HasPending(
        IEnumerable<DataQualityRuleException> exceptions,
        Guid ruleId,
        DataQualityRecordContext record)
    {
        return exceptions.Any(x => x.RuleId == ruleId
                                   && x.ApprovalStatus == DataQualityExceptionApprovalStatus.Pending
                                   && !x.RevokedUtc.HasValue && SameTarget(x, record));
    }

    /// <summary>
    /// What counts as active is left to the entry's IsActiveAt; passing utcNow lets callers
    /// evaluate against a fixed moment instead of the clock.
    /// </summary>
    public static bool IsExcepted(
        IEnumerable<DataQualityRuleException> exceptions,
        Guid ruleId,
        DataQualityRecordContext record,
        DateTime? utcNow = null)
    {
        DateTime now = utcNow ?? DateTime.UtcNow;
        return exceptions.Any(x => x.RuleId == ruleId
                                   && x.IsActiveAt(now)
                                   && SameTarget(x, record));
    }

    public static DataQualityRuleException? FindActive(
        IEnumerable<DataQualityRuleException> exceptions,
        Guid ruleId,
        DataQualityRecordContext record,
        DateTime? utcNow = null)
    {
        DateTime now = utcNow ?? DateTime.UtcNow;
        return exceptions.FirstOrDefault(x => x.RuleId == ruleId
                                              && x.IsActiveAt(now)
                                              && SameTarget(x, record));
    }

    private static bool SameTarget(
        DataQualityRuleException exception,
        DataQualityRecordContext record)
    {
        // When both sides carry a unique ID, only the IDs decide. For example, IDs that differ
        // give false even if the paths are identical.
        if (exception.SpecimenUniqueId.HasValue
            && record.UniqueId.HasValue)
            return exception.SpecimenUniqueId.Value
                   == record.UniqueId.Value;

        string exceptionPath = NormalizeRelativePath(
            exception.RecordRelativePath);
        string recordPath = NormalizeRelativePath(
            record.RelativeRecordPath);
        // Paths are compared case-insensitively after normalizing. An exception with an empty path
        // never matches by path, so an entry with neither an ID nor a path applies to no record.
        return exceptionPath.Length > 0
               && string.Equals(
                   exceptionPath,
                   recordPath,
                   StringComparison.OrdinalIgnoreCase);
    }

    private static void Normalize(DataQualityExceptionSet set)
    {
        // Every load and save stamps schema version 1 and replaces a null list with an empty one.
        set.SchemaVersion = 1;
        set.Exceptions ??= [];
        foreach (DataQualityRuleException entry in
                 set.Exceptions)
        {
            // On Load, a generated ID is written to the file only when the set is next saved, so
            // until then each load produces a different ID.
            if (entry.ExceptionId == Guid.Empty)
                entry.ExceptionId = Guid.NewGuid();

            entry.RecordRelativePath = NormalizeRelativePath(
                entry.RecordRelativePath);
            entry.InventoryNumberSnapshot = (
                entry.InventoryNumberSnapshot ?? string.Empty).Trim();
            entry.Reason = (
                entry.Reason ?? string.Empty).Trim();
            entry.CreatedBy = (
                entry.CreatedBy ?? string.Empty).Trim();
            entry.RevokedBy = (
                entry.RevokedBy ?? string.Empty).Trim();
            entry.RevocationReason = (
                entry.RevocationReason ?? string.Empty).Trim();
            entry.ReviewedBy = (
                entry.ReviewedBy ?? string.Empty).Trim();
            entry.ReviewNote = (
                entry.ReviewNote ?? string.Empty).Trim();
        }
    }

    /// <summary>
    /// For example, "  .\Records\a.json " becomes "Records/a.json". Any leading dots and slashes
    /// are stripped, so "../x" becomes "x".
    /// </summary>
    private static string NormalizeRelativePath(string? path)
    {
        return (path ?? string.Empty).Trim()
            .Replace('\\', '/')
            .TrimStart('.', '/');
    }
}

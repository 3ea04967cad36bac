/*
 * Stores administrator-managed data-quality policies and an audit trail as indented JSON files
 * under the security storage root, reading and writing them through SharedJsonFileStore. Each
 * policy decides per collection whether it applies, either by an explicit list of collection ids
 * or by institutional ownership. The store normalizes the policy set on every load and save, and
 * hands readers clones of the loaded policies. Save writes the whole set and then appends one
 * audit entry naming the current actor. Writes to the default paths require an entitlement and the
 * administrator role.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.DataQuality;

/// <summary>
/// Administrator-controlled data-quality policy that is scoped to institutional collections.
/// </summary>
public sealed class InstitutionalDataQualityPolicy
{
    [JsonPropertyName("policy_id")] public Guid PolicyId { get; set; } = Guid.NewGuid();
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("locked")] public bool Locked { get; set; } = true;
    [JsonPropertyName("scope_mode")] public InstitutionalPolicyScopeMode ScopeMode { get; set; }
    [JsonPropertyName("collection_ids")] public List<Guid> CollectionIds { get; set; } = [];
    [JsonPropertyName("require_exception_approval")] public bool RequireExceptionApproval { get; set; } = true;
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("created_by")] public string CreatedBy { get; set; } = string.Empty;
    [JsonPropertyName("modified_utc")] public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("modified_by")] public string ModifiedBy { get; set; } = string.Empty;
    [JsonPropertyName("rule")] public DataQualityRule Rule { get; set; } = new();

    /// <summary>
    /// Returns false when the policy is disabled or the collection is null. In SelectedCollections
    /// mode, a collection matches only if its Id is in CollectionIds. In any other mode, any
    /// collection whose OwnershipCategory is Institutional matches, whatever the list holds.
    /// </summary>
    public bool AppliesTo(CollectionDefinition collection)
        => Enabled && collection is not null && (ScopeMode == InstitutionalPolicyScopeMode.SelectedCollections
            ? CollectionIds.Contains(collection.Id)
            : collection.OwnershipCategory == CollectionOwnershipCategory.Institutional);

    /// <summary>
    /// The clone gets its own CollectionIds list, so editing the copy's list leaves this policy's
    /// list unchanged. With newIdentity, only PolicyId and CreatedUtc are renewed; CreatedBy and
    /// the modification stamps are kept. The flag is passed on to Rule.Clone.
    /// </summary>
    public InstitutionalDataQualityPolicy Clone(bool newIdentity = false) => new()
    {
        PolicyId = newIdentity ? Guid.NewGuid() : PolicyId,
        Enabled = Enabled,
        Locked = Locked,
        ScopeMode = ScopeMode,
        CollectionIds = [.. CollectionIds],
        RequireExceptionApproval = RequireExceptionApproval,
        CreatedUtc = newIdentity ? DateTime.UtcNow : CreatedUtc,
        CreatedBy = CreatedBy,
        ModifiedUtc = ModifiedUtc,
        ModifiedBy = ModifiedBy,
        Rule = Rule.Clone(newIdentity)
    };
}

/// <summary>
/// The root object of the policy file; Normalize resets SchemaVersion to 1 on both load and save.
/// </summary>
public sealed class InstitutionalDataQualityPolicySet
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("policies")] public List<InstitutionalDataQualityPolicy> Policies { get; set; } = [];
}

/// <summary>
/// Each id is nullable, so an entry records only the objects it concerns; Save fills only PolicyId
/// and RuleId.
/// </summary>
public sealed class InstitutionalPolicyAuditEntry
{
    [JsonPropertyName("audit_id")] public Guid AuditId { get; set; } = Guid.NewGuid();
    [JsonPropertyName("utc")] public DateTime Utc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("actor")] public string Actor { get; set; } = string.Empty;
    [JsonPropertyName("action")] public InstitutionalPolicyAuditAction Action { get; set; }
    [JsonPropertyName("policy_id")] public Guid? PolicyId { get; set; }
    [JsonPropertyName("rule_id")] public Guid? RuleId { get; set; }
    [JsonPropertyName("collection_id")] public Guid? CollectionId { get; set; }
    [JsonPropertyName("exception_id")] public Guid? ExceptionId { get; set; }
    [JsonPropertyName("details")] public string Details { get; set; } = string.Empty;
}

public sealed class InstitutionalPolicyAuditLog
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("entries")] public List<InstitutionalPolicyAuditEntry> Entries { get; set; } = [];
}

public static class InstitutionalDataQualityPolicyPaths
{
    /// <summary>
    /// These paths are recomputed from SecurityRoot on every access.
    /// </summary>
    public static string Folder => Path.Combine(CalteMexStoragePaths.SecurityRoot, "DataQuality");
    public static string PolicyFile => Path.Combine(Folder, "institutional_data_quality_policies.json");
    public static string AuditFile => Path.Combine(Folder, "institutional_data_quality_audit.json");
}

public sealed class InstitutionalDataQualityPolicyStore
{
    /// <summary>
    /// With no naming policy, property names come only from the JsonPropertyName attributes, and
    /// enums are written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;
    private readonly string _auditPath;
    private readonly bool _enforceAuthorization;

    public InstitutionalDataQualityPolicyStore(string? path = null, string? auditPath = null)
    {
        _path = Path.GetFullPath(path ?? InstitutionalDataQualityPolicyPaths.PolicyFile);
        _auditPath = Path.GetFullPath(auditPath ?? InstitutionalDataQualityPolicyPaths.AuditFile);
        // The entitlement and administrator check runs only when both paths are left at their
        // defaults. Supplying either path turns the check off for every write made by this
        // instance.
        _enforceAuthorization = path is null && auditPath is null;
    }

    public InstitutionalDataQualityPolicySet Load()
    {
        // When the file is missing, an empty set is returned if the policy folder exists, or if
        // only the folder is missing but its parent exists. If the parent is missing too, or there
        // is no directory at all, the shared storage is treated as unavailable and an IOException
        // is thrown.
        if (!File.Exists(_path))
        {
            var policyDirectory = Path.GetDirectoryName(_path);
            var securityDirectory = string.IsNullOrWhiteSpace(policyDirectory) ? null : Path.GetDirectoryName(policyDirectory);
            if (!string.IsNullOrWhiteSpace(policyDirectory) && !Directory.Exists(policyDirectory) &&
                !string.IsNullOrWhiteSpace(securityDirectory) && Directory.Exists(securityDirectory))
            {
                SharedJsonFileStore.TrackMissingVersion(_path);
                return new();
            }

            if (!string.IsNullOrWhiteSpace(policyDirectory) && Directory.Exists(policyDirectory))
            {
                SharedJsonFileStore.TrackMissingVersion(_path);
                return new();
            }

            throw new IOException("The shared Institutional Data Quality Policy storage is unavailable: " + _path);
        }

        // A file holding the JSON literal null deserializes to null and is rejected here, unlike
        // the audit file, which falls back to an empty log.
        var set = JsonSerializer.Deserialize<InstitutionalDataQualityPolicySet>(SharedJsonFileStore.ReadText(_path, true), JsonOptions)
            ?? throw new InvalidDataException("The Institutional Data Quality Policy file is empty or invalid.");
        Normalize(set);
        return set;
    }

    /// <summary>
    /// Authorization runs before anything is normalized or written, so a refused call leaves both
    /// files untouched. Normalize changes the caller's set in place. The policy file is written
    /// before the audit entry, so a failure while appending leaves the new policies saved without
    /// that entry. When policy is null, the entry has no policy or rule id.
    /// </summary>
    public void Save(InstitutionalDataQualityPolicySet set, InstitutionalPolicyAuditAction action, InstitutionalDataQualityPolicy? policy, string details = "")
    {
        ArgumentNullException.ThrowIfNull(set);
        EnforceAuthorization();
        Normalize(set);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        if (!File.Exists(_path))
        {
            SharedJsonFileStore.TrackMissingVersion(_path);
        }
        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(set, JsonOptions), true, true);
        // AppendAudit repeats the authorization check for this entry's action.
        AppendAudit(new()
        {
            Actor = CurrentActor(),
            Action = action,
            PolicyId = policy?.PolicyId,
            RuleId = policy?.Rule.Id,
            Details = details
        });
    }

    public IReadOnlyList<InstitutionalDataQualityPolicy> LoadApplicable(CollectionDefinition collection)
    {
        ArgumentNullException.ThrowIfNull(collection);
        // Each call rereads the file. Only clones are returned, so changing them has no effect on
        // the stored policies until Save is called.
        return Load().Policies.Where(p => p.AppliesTo(collection)).Select(p => p.Clone()).ToArray();
    }

    /// <summary>
    /// Returns a clone of the first policy whose rule has this id, or null when none does.
    /// </summary>
    public InstitutionalDataQualityPolicy? FindPolicyByRule(Guid ruleId)
        => Load().Policies.FirstOrDefault(p => p.Rule.Id == ruleId)?.Clone();

    public InstitutionalPolicyAuditLog LoadAudit()
    {
        // A missing or null audit file yields an empty log here instead of an exception.
        if (!File.Exists(_auditPath)) return new();
        return JsonSerializer.Deserialize<InstitutionalPolicyAuditLog>(SharedJsonFileStore.ReadText(_auditPath, true), JsonOptions) ?? new();
    }

    public void AppendAudit(InstitutionalPolicyAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Only ExceptionRequested entries may be added without the administrator check, so users
        // can request exceptions; every other action needs it when authorization is enforced.
        if (_enforceAuthorization && entry.Action != InstitutionalPolicyAuditAction.ExceptionRequested)
        {
            EnforceAuthorization();
        }
        InstitutionalPolicyAuditLog log;
        // The whole log is read, extended by one entry and rewritten, so each append rewrites the
        // entire file.
        if (File.Exists(_auditPath))
        {
            log = JsonSerializer.Deserialize<InstitutionalPolicyAuditLog>(SharedJsonFileStore.ReadText(_auditPath, true), JsonOptions) ?? new();
        }
        else
        {
            SharedJsonFileStore.TrackMissingVersion(_auditPath);
            log = new();
        }
        // Covers a file whose "entries" value is null.
        log.Entries ??= [];
        log.Entries.Add(entry);
        Directory.CreateDirectory(Path.GetDirectoryName(_auditPath)!);
        if (!File.Exists(_auditPath))
        {
            SharedJsonFileStore.TrackMissingVersion(_auditPath);
        }
        SharedJsonFileStore.WriteJsonText(_auditPath, JsonSerializer.Serialize(log, JsonOptions), true, true);
    }

    /// <summary>
    /// Falls back to the operating-system user name when no CalteMex session user is signed in.
    /// </summary>
    public static string CurrentActor() => Security.CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;

    private void EnforceAuthorization()
    {
        if (!_enforceAuthorization)
        {
            return;
        }

        // Both conditions must pass: an allowed Administer entitlement for this feature and an
        // administrator session. The entitlement's message is added to the exception text.
        var entitlement = EntitlementAuthorization.Evaluate(CalteMexFeature.InstitutionalDataQualityPolicy, EntitlementOperation.Administer);
        if (!entitlement.IsAllowed || !Security.CalteMexSession.IsAdministrator)
        {
            throw new UnauthorizedAccessException("An active CalteMex Institutional license and Administrator role are required to change institutional data-quality policy. " + entitlement.Message);
        }
    }

    /// <summary>
    /// Fills gaps left by hand-edited or older files. Empty ids get new Guids, null lists and rules
    /// are replaced, and names are trimmed, so "  Title " becomes "Title". Because Load does not
    /// save, a policy stored with an empty id gets a different new id on each load until a Save
    /// persists one.
    /// </summary>
    private static void Normalize(InstitutionalDataQualityPolicySet set)
    {
        set.SchemaVersion = 1;
        set.Policies ??= [];
        foreach (var policy in set.Policies)
        {
            if (policy.PolicyId == Guid.Empty) policy.PolicyId = Guid.NewGuid();
            policy.CollectionIds ??= [];
            policy.Rule ??= new();
            if (policy.Rule.Id == Guid.Empty) policy.Rule.Id = Guid.NewGuid();
            policy.Rule.Name = (policy.Rule.Name ?? string.Empty).Trim();
            policy.Rule.Message = (policy.Rule.Message ?? string.Empty).Trim();
            policy.CreatedBy = (policy.CreatedBy ?? string.Empty).Trim();
            policy.ModifiedBy = (policy.ModifiedBy ?? string.Empty).Trim();
        }
    }
}

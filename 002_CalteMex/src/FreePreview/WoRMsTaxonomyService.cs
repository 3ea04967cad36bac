/*
 * Queries the WoRMS REST service by name and by AphiaID and turns its JSON into plain records. It
 * also defines data types for an import plan and its result, which only derive counts and summary
 * text from values their creators set. WormsClient keeps one HttpClient with a base address, a
 * timeout and a JSON Accept header. SearchByNameAsync and GetClassificationAsync both go through
 * GetJsonAsync, which turns HTTP 204 into an empty array and other failed statuses into
 * InvalidOperationException. Field reads match names case-insensitively and accept numbers given
 * as strings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FreePreview;

/// <summary>
/// One level of the classification chain, read from WoRMS JSON. CollectNodes creates it only when
/// the level has a positive id and a non-blank name.
/// </summary>
internal sealed class ClassificationNode
{
    public long AphiaId { get; init; }
    public string ScientificName { get; init; } = string.Empty;
    public string Rank { get; init; } = string.Empty;
}

/// <summary>
/// One record from a name search; its optional text fields are null when WoRMS omits them or leaves
/// them blank.
/// </summary>
internal sealed class AphiaRecord
{
    public long AphiaId { get; init; }
    public string ScientificName { get; init; } = string.Empty;
    public string? Authority { get; init; }
    public string Rank { get; init; } = string.Empty;
    public string? Status { get; init; }
    public string? UnacceptedReason { get; init; }
    public long? ValidAphiaId { get; init; }
    public string? ValidName { get; init; }
    public string? ValidAuthority { get; init; }
    public bool? IsExtinct { get; init; }
    public string? WoRmsUrl { get; init; }

    /// <summary>
    /// Needs a status other than "accepted" and a positive valid id that differs from the record's
    /// own id. For example, Status "unaccepted" with AphiaId 10 and ValidAphiaId 20 gives true;
    /// ValidAphiaId 10 or null gives false.
    /// </summary>
    public bool IsUnaccepted =>
        !string.IsNullOrWhiteSpace(Status) &&
        !Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) &&
        ValidAphiaId is > 0 &&
        ValidAphiaId != AphiaId;

    /// <summary>
    /// Empty when there is no valid name; otherwise the valid name, followed by a space and the
    /// valid authority when one is present.
    /// </summary>
    public string AcceptedDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ValidName))
                return string.Empty;
            return string.IsNullOrWhiteSpace(ValidAuthority)
                ? ValidName
                : $"{ValidName} {ValidAuthority}";
        }
    }

    /// <summary>
    /// A null IsExtinct yields an empty string, so "unknown" shows differently from "No".
    /// </summary>
    public string ExtinctDisplay => IsExtinct switch
    {
        true => "Yes",
        false => "No",
        _ => string.Empty,
    };
}

internal sealed class ImportRow
{
    public int Position { get; init; }
    public string Rank { get; init; } = string.Empty;
    public string RankKey { get; init; } = string.Empty;
    public string ScientificName { get; init; } = string.Empty;
    public long AphiaId { get; init; }
    public bool IsCoreRank { get; init; }
    public string TypeDisplay => IsCoreRank ? "Core" : "Intermediate";
    public string ProposedAction { get; init; } = string.Empty;
    public string? ExistingKey { get; init; }
}

internal sealed class ImportPlan
{
    public required AphiaRecord SearchResult { get; init; }
    public required IReadOnlyList<ImportRow> Rows { get; init; }
    public string EffectiveScientificName { get; init; } = string.Empty;
    public long EffectiveAphiaId { get; init; }
    public string? EffectiveAuthority { get; init; }
    public bool UsesAcceptedTaxon { get; init; }
    public required string ProfilePath { get; init; }
    public required string ClassificationRequestUrl { get; init; }
    /// <summary>
    /// Counts rows whose ProposedAction starts with "Add", ignoring case. ExistingCount is every
    /// other row, including rows with an empty action. For example, 5 rows with 2 "Add…" actions
    /// give NewCount 2 and ExistingCount 3.
    /// </summary>
    public int NewCount => Rows.Count(r => r.ProposedAction.StartsWith("Add", StringComparison.OrdinalIgnoreCase));
    public int ExistingCount => Rows.Count - NewCount;
    public int IntermediateRankCount => Rows.Count(r => !r.IsCoreRank);
}

internal sealed class ImportResult
{
    public int CreatedCoreTaxa { get; init; }
    public int CreatedIntermediateTaxa { get; init; }
    public int MatchedExistingTaxa { get; init; }
    public int EnrichedExistingTaxa { get; init; }
    public int RankDefinitionsAdded { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string ProfilePath { get; init; } = string.Empty;

    public string Summary
    {
        get
        {
            // Example: 2 core, 1 intermediate, 4 matched, 0 enriched, 1 rank and no warnings give
            // "3 created (2 core, 1 intermediate), 4 existing matches, 1 rank definition(s)
            // added."
            var createdTaxa = CreatedCoreTaxa + CreatedIntermediateTaxa;
            var summary = $"{createdTaxa} created ({CreatedCoreTaxa} core, {CreatedIntermediateTaxa} intermediate), {MatchedExistingTaxa} existing matches";
            if (EnrichedExistingTaxa > 0)
                summary += $", {EnrichedExistingTaxa} existing records enriched";
            if (RankDefinitionsAdded > 0)
                summary += $", {RankDefinitionsAdded} rank definition(s) added";
            if (Warnings.Count > 0)
                summary += $". {Warnings.Count} warning(s)";
            return summary + ".";
        }
    }
}

internal sealed class WormsClient : IDisposable
{
    // CALTEMEX_WORMS_URL, where it is set, stands for the public WoRMS REST root.
    private static string BaseUrl => (Environment.GetEnvironmentVariable("CALTEMEX_WORMS_URL") ?? "https://www.marinespecies.org/rest").TrimEnd('/') + "/";
    /// <summary>
    /// Shared by both queries. Its base address ends in one slash, so relative paths resolve
    /// beneath the REST root instead of replacing its last path segment.
    /// </summary>
    private readonly HttpClient _httpClient;

    public WormsClient()
    {
        // BaseUrl is read here once, so changing the variable later does not affect an existing
        // client.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(BaseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(45),
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalteMex/2.0 WoRMS-on-demand-taxonomy");
    }

    public async Task<IReadOnlyList<AphiaRecord>> SearchByNameAsync(string scientificName, CancellationToken cancellationToken = default)
    {
        // Blank input returns an empty list without sending a request.
        if (string.IsNullOrWhiteSpace(scientificName))
            return Array.Empty<AphiaRecord>();

        // The name is trimmed and escaped. A single request is made, so only the records in that
        // one response are read.
        var relativeUrl = $"AphiaRecordsByName/{Uri.EscapeDataString(scientificName.Trim())}?like=true&marine_only=false&extant_only=false&offset=1";
        using var document = await GetJsonAsync(relativeUrl, cancellationToken).ConfigureAwait(false);
        // A root that is not an array, such as an error object, yields no records rather than an
        // exception.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return Array.Empty<AphiaRecord>();

        var records = new List<AphiaRecord>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                continue;

            var aphiaId = GetInt64(element, "AphiaID") ?? 0;
            var name = GetString(element, "scientificname") ?? string.Empty;
            // Entries with no positive id or no name are dropped instead of being stored
            // half-filled.
            if (aphiaId <= 0 || string.IsNullOrWhiteSpace(name))
                continue;

            records.Add(new AphiaRecord
            {
                AphiaId = aphiaId,
                ScientificName = name.Trim(),
                Authority = NullIfWhiteSpace(GetString(element, "authority")),
                Rank = NullIfWhiteSpace(GetString(element, "rank")) ?? "Unranked",
                Status = NullIfWhiteSpace(GetString(element, "status")),
                UnacceptedReason = NullIfWhiteSpace(GetString(element, "unacceptreason")),
                ValidAphiaId = GetInt64(element, "valid_AphiaID"),
                ValidName = NullIfWhiteSpace(GetString(element, "valid_name")),
                ValidAuthority = NullIfWhiteSpace(GetString(element, "valid_authority")),
                IsExtinct = GetBoolean(element, "isExtinct"),
                WoRmsUrl = NullIfWhiteSpace(GetString(element, "url")),
            });
        }

        // Duplicate AphiaIds collapse to the first one seen. The rest are sorted by name, then by
        // rank, both case-insensitive in the current culture.
        return records
            .GroupBy(record => record.AphiaId)
            .Select(group => group.First())
            .OrderBy(s => s.ScientificName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.Rank, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<(IReadOnlyList<ClassificationNode> Records, string FinalUrl)> GetClassificationAsync(long aphiaId, CancellationToken cancellationToken = default)
    {
        // Non-positive ids throw before any network call.
        if (aphiaId <= 0)
            throw new ArgumentOutOfRangeException(nameof(aphiaId));

        var relativeUrl = $"AphiaClassificationByAphiaID/{aphiaId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        using var document = await GetJsonAsync(relativeUrl, cancellationToken).ConfigureAwait(false);
        var nodes = new List<ClassificationNode>();
        // Flattens WoRMS's nested child chain into a list ordered from the outermost level inward.
        CollectNodes(document.RootElement, nodes);
        // FinalUrl is built from the base address and the relative path, not taken from the
        // response.
        return (nodes, new Uri(_httpClient.BaseAddress!, relativeUrl).AbsoluteUri);
    }

    private async Task<JsonDocument> GetJsonAsync(string relativeUrl, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(relativeUrl, cancellationToken).ConfigureAwait(false);
        // An empty array lets callers treat "no content" as "no results" instead of failing to
        // parse an empty body.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return JsonDocument.Parse("[]");
        // Rate limiting gets its own message so the user is told to retry rather than shown a raw
        // status.
        if (response.StatusCode == (HttpStatusCode)429)
            throw new InvalidOperationException("WoRMS is temporarily rate-limiting requests. Wait a moment and try again.");
        if (!response.IsSuccessStatusCode)
        {
            string content;
            // A failure while reading the error body is swallowed, so the status-based exception
            // below is still thrown.
            try
            {
                content = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
            }
            catch
            {
                content = string.Empty;
            }

            // The body is capped at 500 characters to keep the exception message bounded.
            if (content.Length > 500)
                content = content[..500];

            var detail = string.IsNullOrWhiteSpace(content) ? string.Empty : $"\n\n{content}";
            throw new InvalidOperationException($"WoRMS returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).{detail}");
        }

        // The caller owns the returned JsonDocument and must dispose it, as both callers do with
        // using.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Arrays recurse into each item. Objects add a node when they have a positive id and a name,
    /// and then follow "child" even when they do not. For example, {Kingdom, child:{Phylum,
    /// child:null}} adds Kingdom, then Phylum, and stops. Recursion depth grows with the nesting
    /// depth.
    /// </summary>
    private static void CollectNodes(JsonElement element, ICollection<ClassificationNode> nodes)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
                CollectNodes(item, nodes);
            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
            return;

        var aphiaId = GetInt64(element, "AphiaID") ?? 0;
        var name = NullIfWhiteSpace(GetString(element, "scientificname"));
        var rank = NullIfWhiteSpace(GetString(element, "rank")) ?? "Unranked";
        if (aphiaId > 0 && !string.IsNullOrWhiteSpace(name))
        {
            nodes.Add(new ClassificationNode
            {
                AphiaId = aphiaId,
                ScientificName = name,
                Rank = rank,
            });
        }

        if (TryGetPropertyIgnoreCase(element, "child", out var child) && child.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            CollectNodes(child, nodes);
    }

    /// <summary>
    /// Numbers come back as their raw JSON text and booleans as "true" or "false". Null, objects
    /// and arrays give null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Accepts JSON integers or numeric strings. Fractional values, values that overflow a long and
    /// other kinds give null.
    /// </summary>
    private static long? GetInt64(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number))
            return number;
        return null;
    }

    /// <summary>
    /// Accepts JSON booleans, integers (non-zero means true), and strings holding either a boolean
    /// word or an integer. For example, "False" gives false, "0" gives false and 1 gives true;
    /// anything else gives null.
    /// </summary>
    private static bool? GetBoolean(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.True)
            return true;
        if (value.ValueKind == JsonValueKind.False)
            return false;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number != 0;
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (bool.TryParse(text, out var flag))
                return flag;
            if (int.TryParse(text, out number))
                return number != 0;
        }
        return null;
    }

    /// <summary>
    /// Tries an exact name match first, then scans for the first property whose name matches
    /// ignoring case. Any element that is not an object returns false with a default value.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(propertyName, out value))
                return true;
            foreach (var property in element.EnumerateObject())
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Blank text becomes null and other text is trimmed, so a stored value never carries
    /// surrounding whitespace.
    /// </summary>
    private static string? NullIfWhiteSpace(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Disposes the shared HttpClient; both query methods depend on it.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}

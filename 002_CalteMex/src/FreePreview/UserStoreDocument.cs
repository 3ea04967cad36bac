/*
 * Root JSON shape of a user store: a schema version that defaults to 1, plus the list of
 * CalteMexUser records.
 */
using CalteMex.Security;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FreePreview;

internal sealed class UserStoreDocument
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("users")] public List<CalteMexUser> Users { get; set; } = new();
};

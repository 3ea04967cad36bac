/*
 * Holds one stored user account as JSON data: the user id, a Base64 salt and hash with an
 * iteration count that defaults to 210000, an administrator flag, and UTC creation and
 * modification times that default to construction time.
 */
using System;
using System.Text.Json.Serialization;

namespace CalteMex.Security;

public sealed class CalteMexUser
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("password_salt")] public string PasswordSaltBase64 { get; set; } = string.Empty;
    [JsonPropertyName("password_hash")] public string PasswordHashBase64 { get; set; } = string.Empty;
    [JsonPropertyName("password_iterations")] public int PasswordIterations { get; set; } = 210000;
    [JsonPropertyName("is_administrator")] public bool IsAdministrator { get; set; }
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("modified_utc")] public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
};

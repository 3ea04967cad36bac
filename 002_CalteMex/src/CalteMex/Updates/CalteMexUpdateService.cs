/*
 * Checks the signed update channel for the Free edition. It resolves an HTTPS manifest address and
 * downloads the envelope with a size cap. It verifies the envelope through UpdateManifestVerifier,
 * keeps only the Free edition on the Stable channel, caches the raw envelope through UpdateCache
 * and compares versions with the entry assembly. ReadCachedAvailableUpdate answers the same
 * question offline from that cache, re-verifying and filtering by version on read. The two JSON
 * classes describe the outer envelope and the signed manifest inside it.
 */
using System.Text.Json.Serialization;
using App.Dialogs;

namespace CalteMex.Updates;

public static class CalteMexUpdateService
{
    /// <summary>
    /// All three conditions must hold; only the Free flag is consulted because every path in this
    /// class works with "Free".
    /// </summary>
    public static bool IsConfigured =>
        UpdateConfiguration.IsEditionVerified("Free") &&
        !string.IsNullOrWhiteSpace(UpdateConfiguration.PublicKeyPem) &&
        !string.IsNullOrWhiteSpace(UpdateConfiguration.ActiveKeyId);

    // Available only from a manifest that has already been verified against the
    // distribution key. It contains no customer information.
    public static SignedUpdateManifest? ReadCachedAvailableUpdate()
    {
        if (!IsConfigured || !TryManifestUri(out Uri? manifestUri) || manifestUri is null) return null;
        // Without an entry assembly version the installed version counts as 0.0, so any valid
        // cached version is newer.
        var current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        return UpdateCache.ReadCachedManifest("Free", manifestUri, UpdateConfiguration.PublicKeyPem, UpdateConfiguration.ActiveKeyId, current);
    }

    private static bool TryManifestUri(out Uri? uri)
    {
        // The environment variable, when set, replaces the configured address entirely.
        string configured = Environment.GetEnvironmentVariable("CALTEMEX_UPDATE_MANIFEST_URL") ?? UpdateConfiguration.GetManifestUri("Free");
        // Only absolute https URIs pass. An http address or an empty string returns false, and
        // callers then report the channel as unconfigured.
        return Uri.TryCreate(configured, UriKind.Absolute, out uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured || !TryManifestUri(out Uri? manifestUri) || manifestUri is null)
            return new UpdateCheckResult { IsConfigured = false, Message = "The signed CalteMex update channel has not yet been configured by the publisher." };

        try
        {
            using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
            using HttpResponseMessage response = await client.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status code throws here and ends up in the catch below as a message.
            response.EnsureSuccessStatusCode();
            // Buffering with the verifier's limit as the maximum makes a body larger than 131072
            // bytes fail before it becomes a string; that failure is also reported through the
            // catch.
            await response.Content.LoadIntoBufferAsync(UpdateManifestVerifier.MaximumEnvelopeLength, cancellationToken);
            string envelope = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!UpdateManifestVerifier.TryVerify(envelope, UpdateConfiguration.PublicKeyPem, UpdateConfiguration.ActiveKeyId, out SignedUpdateManifest? manifest, out string error) || manifest is null)
                return new UpdateCheckResult { IsConfigured = true, Message = error };
            // The verifier accepts every known edition and the Beta channel, so this method
            // narrows the result to Free and Stable itself.
            if (!string.Equals(manifest.Edition, "Free", StringComparison.Ordinal))
                return new UpdateCheckResult { IsConfigured = true, Message = "The signed update is intended for a different CalteMex edition." };
            if (manifest.Channel != "Stable")
                return new UpdateCheckResult { IsConfigured = true, Message = "The signed update is not on the Stable channel." };

            // The envelope is cached once it passes these checks and before the version
            // comparison, so an up-to-date result is cached too; ReadCachedManifest applies the
            // version filter when reading.
            UpdateCache.WriteCachedManifest("Free", manifestUri, envelope);
            Version current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            bool available = Version.Parse(manifest.Version) > current;
            return new UpdateCheckResult { IsConfigured = true, UpdateAvailable = available, Manifest = manifest,
                Message = available ? $"CalteMex {manifest.Version} is available." : "This installation is up to date." };
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or cancellation, becomes a result with IsConfigured
            // true and the exception message appended.
            return new UpdateCheckResult { IsConfigured = true, Message = "Signed update information could not be obtained: " + ex.Message };
        }
    }
}

/// <summary>
/// Outer JSON object. The signature is checked against the decoded manifest bytes themselves, and
/// those bytes are parsed only after that check passes.
/// </summary>
public sealed class SignedUpdateEnvelope
{
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = string.Empty;
    [JsonPropertyName("manifest_base64")] public string ManifestBase64 { get; set; } = string.Empty;
    [JsonPropertyName("signature_base64")] public string SignatureBase64 { get; set; } = string.Empty;
}

public sealed class SignedUpdateManifest
{
    /// <summary>
    /// These defaults only apply to properties missing from the JSON; ValidateManifest requires
    /// format 1 and product "CalteMex".
    /// </summary>
    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("product")] public string Product { get; set; } = "CalteMex";
    [JsonPropertyName("edition")] public string Edition { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = "Stable";
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("published_utc")] public DateTime PublishedUtc { get; set; }
    [JsonPropertyName("download_uri")] public string DownloadUri { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("delivery_method")] public string DeliveryMethod { get; set; } = string.Empty;
    [JsonPropertyName("customer_portal_uri")] public string CustomerPortalUri { get; set; } = string.Empty;
    [JsonPropertyName("minimum_version")] public string MinimumVersion { get; set; } = string.Empty;
    [JsonPropertyName("automatic_installer_download")] public bool AutomaticInstallerDownload { get; set; }
    [JsonPropertyName("release_notes_uri")] public string ReleaseNotesUri { get; set; } = string.Empty;
    /// <summary>
    /// True only for the Pro edition with the portal delivery method; ValidateManifest requires
    /// this whenever any delivery method is set.
    /// </summary>
    public bool IsLemonSqueezyCustomerPortal => Edition == "Pro" && DeliveryMethod == "lemon_squeezy_customer_portal";
}

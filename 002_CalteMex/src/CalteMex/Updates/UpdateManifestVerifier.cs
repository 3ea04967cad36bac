/*
 * Decides whether a downloaded or cached update envelope can be accepted and returns its manifest.
 * The checks run in a fixed order: size, envelope parsing, key identifier, Base64 decoding, key
 * import, the signature over the raw manifest bytes, then manifest parsing and field validation.
 * That order means manifest content is never interpreted before its signature passes. Each
 * rejection returns false with a message for the user and a null manifest. Only the listed
 * exception types are turned into such a result; any other exception reaches the caller.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

namespace CalteMex.Updates;

public static class UpdateManifestVerifier
{
    /// <summary>
    /// 131072. Here it is compared with the character count, while CheckAsync and
    /// ReadCachedManifest apply it to bytes.
    /// </summary>
    public const int MaximumEnvelopeLength = 128 * 1024;

    public static bool TryVerify(
        string envelopeJson,
        string publicKeyPem,
        string expectedKeyId,
        out SignedUpdateManifest? manifest,
        out string error)
    {
        manifest = null;
        error = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > MaximumEnvelopeLength)
            {
                error = "The update response is empty or too large.";
                return false;
            }

            // A JSON literal null deserializes to null and is reported as an untrusted key
            // identity.
            SignedUpdateEnvelope? envelope = JsonSerializer.Deserialize<SignedUpdateEnvelope>(envelopeJson);
            if (envelope is null ||
                !string.Equals(envelope.KeyId, expectedKeyId, StringComparison.Ordinal))
            {
                error = "The update signing-key identity is not trusted.";
                return false;
            }

            // Invalid Base64 throws FormatException, which the catch below turns into an error
            // message.
            byte[] manifestBytes = Convert.FromBase64String(envelope.ManifestBase64);
            byte[] signatureBytes = Convert.FromBase64String(envelope.SignatureBase64);

            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // Verification covers the exact decoded bytes before any of them are parsed.
            if (!RsaPssSignature.Verify(rsa, manifestBytes, signatureBytes))
            {
                error = "The update manifest signature is invalid.";
                return false;
            }

            manifest = JsonSerializer.Deserialize<SignedUpdateManifest>(manifestBytes);
            if (!ValidateManifest(manifest, out error))
            {
                // Cleared so that a caller ignoring the return value still gets no manifest that
                // failed validation.
                manifest = null;
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is
            ArgumentException or
            FormatException or
            JsonException or
            CryptographicException or
            NotSupportedException)
        {
            error = "The signed update manifest could not be read: " + ex.Message;
            manifest = null;
            return false;
        }
    }

    private static bool ValidateManifest(SignedUpdateManifest? manifest, out string error)
    {
        error = string.Empty;
        if (manifest is null ||
            manifest.FormatVersion != 1 ||
            !string.Equals(manifest.Product, "CalteMex", StringComparison.Ordinal))
        {
            error = "The update manifest is not for this version of CalteMex.";
            return false;
        }

        // Beta passes here, and callers apply their own channel rule. A minimum version may be
        // blank, but if present it must parse.
        if (manifest.Edition is not ("Free" or "Pro" or "Institutional") ||
            manifest.Channel is not ("Stable" or "Beta") ||
            !Version.TryParse(manifest.Version, out _) ||
            !string.IsNullOrWhiteSpace(manifest.MinimumVersion) && !Version.TryParse(manifest.MinimumVersion, out _))
        {
            error = "The update version or channel is invalid.";
            return false;
        }

        // Any delivery method other than the portal one fails. The portal address must be https on
        // the expected host with path /my-orders, a trailing slash being accepted, and must equal
        // DownloadUri character for character.
        if (!string.IsNullOrEmpty(manifest.DeliveryMethod))
        {
            // A customer portal entitles a license holder to download from
            // Lemon Squeezy's account page. It is not a direct installer
            // artifact and must never be opened as an arbitrary URL.
            if (!manifest.IsLemonSqueezyCustomerPortal ||
                manifest.AutomaticInstallerDownload ||
                !Uri.TryCreate(manifest.CustomerPortalUri, UriKind.Absolute, out Uri? portalUri) ||
                portalUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(portalUri.Host, "app.lemonsqueezy.com", StringComparison.OrdinalIgnoreCase) ||
                portalUri.AbsolutePath.TrimEnd('/') != "/my-orders" ||
                !string.Equals(manifest.DownloadUri, manifest.CustomerPortalUri, StringComparison.Ordinal))
            {
                error = "The PRO customer-portal delivery settings are invalid.";
                return false;
            }
        }
        else if (!string.IsNullOrEmpty(manifest.CustomerPortalUri))
        {
            error = "A customer portal requires an explicit PRO delivery method.";
            return false;
        }

        // The download address is always required; release notes are optional but must be https
        // when given.
        if (!IsHttpsUri(manifest.DownloadUri) ||
            !string.IsNullOrWhiteSpace(manifest.ReleaseNotesUri) && !IsHttpsUri(manifest.ReleaseNotesUri))
        {
            error = "Update download and release-note addresses must use HTTPS.";
            return false;
        }

        // Exactly 64 hex digits in either case, the length of a hex-encoded SHA-256 digest.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            error = "The update package SHA-256 value is invalid.";
            return false;
        }

        return true;
    }

    private static bool IsHttpsUri(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
}

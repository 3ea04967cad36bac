/*
 * Persists a signed update envelope to one file per edition and manifest address, under local
 * application data or a supplied directory, and reads it back later. Each read re-verifies the
 * signature, so the cached file is never taken on trust. Writes go to a uniquely named temporary
 * file that is then moved over the target. Both directions swallow file-system failures, so a
 * broken cache only means there is no cached result. CachePath is the single place where both
 * directions derive the file name, which keeps them in agreement.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using CalteMex.Updates;

namespace App.Dialogs;

internal static class UpdateCache
{
    internal static void WriteCachedManifest(string edition, Uri manifestUri, string envelopeJson, string? directoryOverride = null)
    {
        string? temporaryPath = null;
        try
        {
            // Blank or oversized text is dropped before touching the disk, using the same limit
            // the verifier enforces.
            if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > UpdateManifestVerifier.MaximumEnvelopeLength) return;
            string path = CachePath(edition, manifestUri, directoryOverride);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a random sibling and then moving it over the target means a concurrent
            // reader never sees a half-written envelope.
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, envelopeJson, new UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A release server remains authoritative; an unavailable local cache must not alter the user's data or application state.
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this delete only
            // matters when the write or the move failed.
            if (temporaryPath is not null) try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    internal static SignedUpdateManifest? ReadCachedManifest(string edition, Uri manifestUri, string publicKeyPem, string expectedKeyId, Version installedVersion, string? directoryOverride = null)
    {
        try
        {
            string path = CachePath(edition, manifestUri, directoryOverride);
            if (!File.Exists(path) || new FileInfo(path).Length > UpdateManifestVerifier.MaximumEnvelopeLength) return null;
            string json = File.ReadAllText(path, Encoding.UTF8);
            // The signature is checked again on every read, so an edited cache file yields null
            // rather than a manifest.
            if (!UpdateManifestVerifier.TryVerify(json, publicKeyPem, expectedKeyId, out SignedUpdateManifest? manifest, out _) || manifest is null) return null;
            if (!string.Equals(manifest.Edition, edition, StringComparison.Ordinal) ||
                !string.Equals(manifest.Channel, "Stable", StringComparison.Ordinal) ||
                !Version.TryParse(manifest.Version, out Version? availableVersion) || availableVersion <= installedVersion) return null;
            return manifest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static string CachePath(string edition, Uri manifestUri, string? directoryOverride)
    {
        string baseDirectory = directoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalteMex", "Updates");
        // The name takes the first 20 of the 64 uppercase hex characters of the SHA-256 of the
        // absolute URI, so different manifest addresses get separate files.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifestUri.AbsoluteUri))).Substring(0, 20);
        // Only the three known editions map to a name. Any other value throws ArgumentException,
        // which both callers catch, so an unknown edition means no write and a null read.
        string item = edition switch { "Free" => "Free", "Pro" => "Pro", "Institutional" => "Institutional", _ => throw new ArgumentException("Unknown CalteMex edition.", nameof(edition)) };
        // For example, edition "Pro" yields signed-update-Pro-<20 hex chars>.json.
        return Path.Combine(baseDirectory, $"signed-update-{item}-{hash}.json");
    }
}

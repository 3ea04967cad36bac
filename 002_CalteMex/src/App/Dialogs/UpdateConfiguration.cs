/*
 * Holds compile-time update settings: the trusted key identifier, the public key in PEM form, a
 * manifest address for each edition and a flag marking which edition channels count as verified.
 * The two lookups turn an edition name into those values. Unknown names map to false and to an
 * empty string, so callers treat them as unconfigured.
 */
namespace App.Dialogs;

internal static class UpdateConfiguration
{
    public const string ActiveKeyId = "fc-update-2026-10";
    public const bool ConfigurationRequired = true;
    public const bool FreeChannelVerified = true;
    public const bool ProChannelVerified = true;
    public const bool InstitutionalChannelVerified = false;
    public const string FreeManifestUri = "https://updates.example/free/manifest.json";
    public const string ProManifestUri = "https://updates.example/pro/manifest.json";
    public const string InstitutionalManifestUri = "https://updates.example/institutional/manifest.json";

    public const string PublicKeyPem =
"""
-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAwxNzl+IICjMIhDs+e7aX
UV2n247C2rq9LC/Gxp0I/ig3IEWYb7jCWS6MQxwxtHPpmqcK5/M4rqBPrk2sW+YR
/oC+lLnlqkpmUX0Ko8skQbMLf46t61ycseHQdWDsZwtjSEmqfaf/W7kc0WHwJLJO
mLo9d+FRxghdDtGn6AIyNNngaRplmZVUqMBJ+9fDWwpDb46t1LzjZ66Op4p8AZgx
L4UqK8TGUFWaBVYui2pENKxOnv7abZtLn+dSyC7c2s9typNVkDNpXsokmKkMZgSk
v7v+y6qsOKDSP9EiRj8DSNDJslJx0HxBA791OXwqEKhLTKaaaCPk+hXArI4IVzHD
dROuicn6dGaz8/zeeAkmbMlfGPDg+AjEome2i4Ubp8ObYyZpiYJcvjhxuM9q7eZT
HCnX8u7ILr456NDufKN+yXOoKBKiAB5cA5MEED/Rov8UM8SR2m+54DikWxm5mSMe
ScqRvVJ8pF4J4pP8s4GBp6OFGnVQoBf0mr8kngNbjHRZ2XcJRBYC3ZwMgbZ9iES7
1glEUpmrSqlX8HiZPdLHokR+3VBWtCCjRfKmg9qgMhn3ypUO7m7frDTvoStdvhN3
HmjgKDzjNUc3Aut9QKu0jVGclgsLtRKAdgkLWOR5WO3ZoaFrUA1zmEkxPL6wPaEU
oXlYQ/7yO+Hk4IEcMgDPGRUCAwEAAQ==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Names are matched exactly, so unknown or differently cased editions return false;
    /// Institutional also returns false because its flag is false.
    /// </summary>
    public static bool IsEditionVerified(string edition) => edition switch
    {
        "Free" => FreeChannelVerified,
        "Pro" => ProChannelVerified,
        "Institutional" => InstitutionalChannelVerified,
        _ => false
    };
    /// <summary>
    /// The empty string for an unknown edition is not an absolute URI, so
    /// CalteMexUpdateService.TryManifestUri rejects it.
    /// </summary>
    public static string GetManifestUri(string edition) => edition switch
    {
        "Free" => FreeManifestUri,
        "Pro" => ProManifestUri,
        "Institutional" => InstitutionalManifestUri,
        _ => string.Empty
    };
}

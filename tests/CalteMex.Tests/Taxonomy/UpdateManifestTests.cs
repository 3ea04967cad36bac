/*
 * Checks signed update manifests through UpdateManifestVerifier.TryVerify. The method takes the
 * envelope JSON, a PEM public key and the expected key id, and reports the outcome through its
 * bool result and two out values. A correctly signed envelope yields the parsed manifest. A
 * changed manifest that keeps the old signature, and an envelope checked against a different key
 * id, are both refused with an error message.
 */
using CalteMex.Updates;

namespace CalteMex.Tests.Taxonomy;

public class UpdateManifestTests
{
    // Public key and envelope made once with an RSA-2048 key (PSS, SHA-256, 32-byte salt); the
    // private key was thrown away.
    private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmXXnCLK33O0fw0HkYfGw
N1DMEFpAFw19/T88T41aSvJtbx2o5wU5Z7l+xdyN2ImM8hmUFFXSZ//6VvJZi09S
vmm+1zyBa5sM6w+rCNWt5AW+q5CcGboKKmOGjI1bjPOLRAD7JgjfOODfE/5HmwKH
suP+bN0r3v8dC+Q7YcOvNgwzGtuhkXn9xeDSJ5hHon7RVTPwGA5SxOT25JCl4DLs
M0ICIHrL/psQFplKSuUg7eqFUhbYzu5UY8d2Pt36iBelXYKIXwZr6VSE6Trc+fpg
jxfT8F0DWWSHvysgyiS+P4pt9ccZElC53/+CBcuF/PzWVIqR7viZMKP6M8nQjgpy
kQIDAQAB
-----END PUBLIC KEY-----";

    /// <summary>
    /// The envelope carries key_id, the manifest as base64 and a signature over it, and the
    /// verifier checks all three together.
    /// </summary>
    private const string Envelope = @"{""key_id"": ""test-key-1"", ""manifest_base64"": ""eyJmb3JtYXRfdmVyc2lvbiI6MSwicHJvZHVjdCI6IkNhbHRlTWV4IiwiZWRpdGlvbiI6IkZyZWUiLCJjaGFubmVsIjoiU3RhYmxlIiwidmVyc2lvbiI6IjkuMS4wIiwicHVibGlzaGVkX3V0YyI6IjIwMjYtMDEtMDJUMDA6MDA6MDBaIiwiZG93bmxvYWRfdXJpIjoiaHR0cHM6Ly9leGFtcGxlLm9yZy9DYWx0ZU1leC05LjEuMC5tc2kiLCJzaGEyNTYiOiJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiIn0="", ""signature_base64"": ""I0CR1olHy7FOROya0HUHnGxvsYOgl1qtVUN5hXa2SFSd/ppeFwC+f5yje5oLQEBlFEfP3or6Bv4xsPn/9td9GZZDbal8spQTCl8jOMvKiC+0FcU8RQV573MMHokoVLOI2FlXJL3DdL20Uj6sZgOeW9gp3ZsT4DoRgVvfrSNGsBUfmee0v51WIQ4y0CDuBBMOWKtjLsgnJCx9Y4FJ+iuBa5PpkoWVZ8TFAN58IP6/E8THMYIm2WAl3uz/eO8kF/THn5Og/lpmzO2ICe1Vsq+2jxK8mdUvPKygv16sdmtffoAuCw8n5cMbnwEMRQ+NNEP8Qw3km1aEV/UhhtdOhNzdSQ==""}";

    /// <summary>
    /// It has the same key_id and signature_base64 as Envelope but a different manifest_base64, so
    /// the signature no longer matches the payload.
    /// </summary>
    private const string TamperedEnvelope = @"{""key_id"": ""test-key-1"", ""manifest_base64"": ""eyJmb3JtYXRfdmVyc2lvbiI6MSwicHJvZHVjdCI6IkNhbHRlTWV4IiwiZWRpdGlvbiI6IkZyZWUiLCJjaGFubmVsIjoiU3RhYmxlIiwidmVyc2lvbiI6IjkuOS4wIiwicHVibGlzaGVkX3V0YyI6IjIwMjYtMDEtMDJUMDA6MDA6MDBaIiwiZG93bmxvYWRfdXJpIjoiaHR0cHM6Ly9leGFtcGxlLm9yZy9DYWx0ZU1leC05LjkuMC5tc2kiLCJzaGEyNTYiOiJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiYWJhYmFiIn0="", ""signature_base64"": ""I0CR1olHy7FOROya0HUHnGxvsYOgl1qtVUN5hXa2SFSd/ppeFwC+f5yje5oLQEBlFEfP3or6Bv4xsPn/9td9GZZDbal8spQTCl8jOMvKiC+0FcU8RQV573MMHokoVLOI2FlXJL3DdL20Uj6sZgOeW9gp3ZsT4DoRgVvfrSNGsBUfmee0v51WIQ4y0CDuBBMOWKtjLsgnJCx9Y4FJ+iuBa5PpkoWVZ8TFAN58IP6/E8THMYIm2WAl3uz/eO8kF/THn5Og/lpmzO2ICe1Vsq+2jxK8mdUvPKygv16sdmtffoAuCw8n5cMbnwEMRQ+NNEP8Qw3km1aEV/UhhtdOhNzdSQ==""}";

    [Fact]
    public void SignedManifestIsAccepted()
    {
        bool ok = UpdateManifestVerifier.TryVerify(Envelope, PublicKeyPem, "test-key-1", out SignedUpdateManifest? manifest, out string error);

        // The error is passed as the assertion message, so a failure shows the verifier's reason.
        Assert.True(ok, error);
        Assert.Equal("9.1.0", manifest!.Version);
        Assert.Equal("Free", manifest.Edition);
    }

    [Fact]
    public void TamperedManifestAndForeignKeyAreRefused()
    {
        Assert.False(UpdateManifestVerifier.TryVerify(TamperedEnvelope, PublicKeyPem, "test-key-1", out SignedUpdateManifest? manifest, out string error));
        // When the envelope is refused, the manifest out value is null.
        Assert.Null(manifest);
        Assert.Contains("signature is invalid", error);

        // The envelope and key are the valid pair, yet a key id other than the envelope's is
        // refused with a trust error.
        Assert.False(UpdateManifestVerifier.TryVerify(Envelope, PublicKeyPem, "other-key", out _, out error));
        Assert.Contains("not trusted", error);
    }
}

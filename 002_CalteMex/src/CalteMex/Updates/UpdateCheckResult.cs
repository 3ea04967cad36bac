/*
 * Holds an update check's outcome: whether checking is configured, whether an update exists, its
 * signed manifest and a message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;

namespace CalteMex.Updates
{
    public sealed class UpdateCheckResult
    {
        public bool IsConfigured { get; init; }
        public bool UpdateAvailable { get; init; }
        public SignedUpdateManifest? Manifest { get; init; }
        public string Message { get; init; } = string.Empty;
    }
}

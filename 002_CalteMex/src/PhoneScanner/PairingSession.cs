/*
 * Supports a phone scan page that talks to the desktop. A pairing session has a random token and a
 * 30-minute expiry, and it counts as paired once a remote address is recorded. Each phone lookup
 * is an event argument carrying a completion task. The desktop settles that task with one of the
 * Mark or Complete methods, and the awaiting side then receives a LookupResult.
 */
namespace PhoneScanner
{
    /// <summary>
    /// Pairing/session token for a phone scan page.
    /// </summary>
    internal sealed class PairingSession
    {
        /// <summary>
        /// Fills 24 bytes from the cryptographic random generator and hex-encodes them, giving a
        /// 48-character uppercase token.
        /// </summary>
        private static string createToken() { var b = new byte[24]; System.Security.Cryptography.RandomNumberGenerator.Fill(b); return Convert.ToHexString(b); }

        public Guid SessionId { get; init; } = Guid.NewGuid();

        public string Token { get; init; } = createToken();

        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

        /// <summary>
        /// Reads the clock separately from CreatedAt, so the window is about 30 minutes from
        /// construction; an initializer can set either value on its own.
        /// </summary>
        public DateTimeOffset ExpiresAt { get; init; } = DateTimeOffset.Now.AddMinutes(30);

        public DateTimeOffset? LastActivityAt { get; set; }

        public string? RemoteAddress { get; set; }

        public string? UserAgent { get; set; }

        /// <summary>
        /// Pairing depends only on a non-blank RemoteAddress, so setting it back to null or
        /// whitespace makes the session unpaired again.
        /// </summary>
        public bool IsPaired => !string.IsNullOrWhiteSpace(RemoteAddress);

        /// <summary>
        /// The boundary is inclusive: at exactly ExpiresAt the session already counts as expired.
        /// </summary>
        public bool IsExpiredAt(DateTimeOffset now) => now >= ExpiresAt;
    }
}
namespace PhoneScanner
{
    /// <summary>
    /// One phone request to open a specimen on the desktop.
    /// </summary>
    internal sealed class LookupRequest : System.EventArgs
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Completion does not run inline on the
        /// thread that calls a Mark or Complete method.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<LookupResult> _completion = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        public LookupRequest(Guid specimenId, string rawCode, string? remoteAddress, string? userAgent)
        {
            SpecimenId = specimenId;
            RawCode = rawCode;
            RemoteAddress = remoteAddress;
            UserAgent = userAgent;
        }
        public Guid SpecimenId { get; }
        public string RawCode { get; }
        public string? RemoteAddress { get; }
        public string? UserAgent { get; }
        /// <summary>
        /// Only the first of MarkFound, Complete, MarkNotFound or MarkError sets this result,
        /// because TrySetResult ignores later calls.
        /// </summary>
        internal System.Threading.Tasks.Task<LookupResult> Completion => _completion.Task;
        /// <summary>Tells the page this specimen is now open.</summary>
        public void MarkFound(string? displayName = null)
        {
            // A blank name falls back to "Specimen", giving "Specimen opened in CalteMex."
            var label = string.IsNullOrWhiteSpace(displayName) ? "Specimen" : displayName.Trim();
            Complete("found", label + " opened in CalteMex.", label);
        }
        /// <summary>
        /// Completes with an explicit outcome.
        /// </summary>
        public void Complete(string status, string message, string? displayName = null)
        {
            // Blank inputs get defaults, so Complete(" ", "") yields status "ok", the message
            // "Scan recorded by CalteMex." and a null display name.
            var outcome = string.IsNullOrWhiteSpace(status) ? "ok" : status.Trim();
            var detail = string.IsNullOrWhiteSpace(message) ? "Scan recorded by CalteMex." : message.Trim();
            var label = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
            // Success is always true here, whatever status string is passed.
            _completion.TrySetResult(new LookupResult(true, outcome, detail, label));
        }
        /// <summary>The code is real but matches no specimen in the active collection.</summary>
        public void MarkNotFound(string? message = null)
        {
            _completion.TrySetResult(new LookupResult(false, "not_found", string.IsNullOrWhiteSpace(message) ? "The specimen code is valid, but no matching specimen exists in the active collection." : message.Trim(), null));
        }
        /// <summary>The specimen could not be opened.</summary>
        public void MarkError(string? message = null)
        {
            _completion.TrySetResult(new LookupResult(false, "error", string.IsNullOrWhiteSpace(message) ? "CalteMex could not open the specimen." : message.Trim(), null));
        }
    }
}
namespace PhoneScanner
{
    /// <summary>Desktop response to a phone's specimen scan.</summary>
    internal sealed record LookupResult(
        bool Success,
        string Status,
        string Message,
        string? DisplayName = null)
    {
        /// <summary>
        /// Replaces the record's generated text with one that names the type
        /// PhoneScannerLookupResult.
        /// </summary>
        public override string ToString() => $"PhoneScannerLookupResult {{ Success = {Success}, Status = {Status}, Message = {Message}, DisplayName = {DisplayName} }}";
    }
}
namespace PhoneScanner
{
    internal sealed class PairedEventArgs : EventArgs
    {
        public PairedEventArgs(string? remoteAddress, string? userAgent, bool firstPair)
        { RemoteAddress = remoteAddress; UserAgent = userAgent; FirstPair = firstPair; }
        public string? RemoteAddress { get; }
        public string? UserAgent { get; }
        public bool FirstPair { get; }
    }
}

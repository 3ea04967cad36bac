using CalteMex.Entities;

namespace PhoneScanner
{
    /// <summary>A specimen record loaded for a phone: the record, its file and a short descriptor.</summary>
    internal sealed record SpecimenLoadResult(MuseumSpecimenRecord Record, string Path, string Descriptor);

    /// <summary>
    /// One phone request to view a specimen on the phone. The desktop answers exactly once with
    /// MarkFound, MarkNotFound, MarkError or Fail; later answers are ignored.
    /// </summary>
    internal sealed class MobileSpecimenRequestEventArgs : EventArgs
    {
        private readonly TaskCompletionSource<SpecimenLoadResult?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public MobileSpecimenRequestEventArgs(Guid specimenId, string? remoteAddress, string? userAgent)
        {
            SpecimenId = specimenId;
            RemoteAddress = remoteAddress;
            UserAgent = userAgent;
        }

        public Guid SpecimenId { get; }
        public string? RemoteAddress { get; }
        public string? UserAgent { get; }

        /// <summary>Completes with the loaded record, or null when it was not found.</summary>
        internal Task<SpecimenLoadResult?> Completion => _completion.Task;

        public void MarkFound(SpecimenLoadResult result) => _completion.TrySetResult(result ?? throw new ArgumentNullException(nameof(result)));

        public void MarkNotFound() => _completion.TrySetResult(null);

        public void MarkError(Exception exception) => _completion.TrySetException(exception);

        /// <summary>No window can answer, or the one that should threw.</summary>
        public void Fail(Exception? exception = null)
            => _completion.TrySetException(exception ?? new InvalidOperationException("The CalteMex window is not ready to open specimens."));
    }
}

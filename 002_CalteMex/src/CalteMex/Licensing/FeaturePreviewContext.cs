/*
 * Tracks which feature is being previewed in the current async flow and forbids collection changes
 * while any preview is open. Begin pushes a state and returns a scope. Disposing that scope
 * restores the state seen at Begin, so scopes nest and must be disposed innermost first.
 */
namespace CalteMex.Licensing;

public static class FeaturePreviewContext
{
    /// <summary>
    /// AsyncLocal keeps the preview state per execution context, so it follows awaits without
    /// leaking back into calling flows.
    /// </summary>
    private static readonly AsyncLocal<PreviewState?> CurrentState = new();

    public static bool IsActive => CurrentState.Value is not null;
    public static CalteMexFeature? CurrentFeature => CurrentState.Value?.Feature;
    public static bool CanModifyCollectionData => !IsActive;

    public static bool IsPreviewing(CalteMexFeature feature) =>
        CurrentState.Value?.Feature == feature;

    public static IDisposable Begin(CalteMexFeature feature)
    {
        var previous = CurrentState.Value;

        CurrentState.Value = new PreviewState(
            feature,
            previous);

        return new PreviewScope(previous);
    }

    public static void ThrowIfModificationAttempted(string? operation = null)
    {
        if (CanModifyCollectionData)
        {
            return;
        }

        var suffix = string.IsNullOrWhiteSpace(operation)
            ? string.Empty
            : $" ({operation.Trim()})";

        throw new InvalidOperationException(
            "This action is not available while previewing a CalteMex feature. " +
            "Preview mode is read-only and does not modify the collection." +
            suffix);
    }

    private sealed record PreviewState(
        CalteMexFeature Feature,
        PreviewState? Previous);

    private sealed class PreviewScope : IDisposable
    {
        private readonly PreviewState? _previous;
        private bool _disposed;

        public PreviewScope(PreviewState? previous)
        {
            _previous = previous;
        }

        /// <summary>
        /// A second Dispose is ignored so it cannot restore a stale state over a later preview.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            CurrentState.Value = _previous;
            _disposed = true;
        }
    }
}

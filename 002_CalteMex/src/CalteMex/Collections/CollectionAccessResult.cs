/*
 * Immutable outcome of an access evaluation, where init-only properties fix the state once the
 * object is built. The availability flags are derived from State. NoCollection is one shared
 * instance whose Paths is null.
 */
namespace CalteMex.Collections
{
    public sealed class CollectionAccessResult
    {
        public CollectionAccessState State { get; init; }

        public CollectionPaths? Paths { get; init; }

        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Both ReadOnly and ReadWrite count as available. Every other state, such as Unavailable,
        /// Invalid or NoCollection, does not.
        /// </summary>
        public bool IsAvailable => State is CollectionAccessState.ReadOnly or CollectionAccessState.ReadWrite;

        public bool IsReadOnly => State == CollectionAccessState.ReadOnly;

        public bool CanWrite => State == CollectionAccessState.ReadWrite;

        public static CollectionAccessResult NoCollection { get; } = new()
        {
            State = CollectionAccessState.NoCollection,
            Message = "No active collection is selected."
        };
    }
}

/*
 * Event data holding one vertical scroll offset, fixed at construction and exposed read-only.
 */
namespace WinFormsMdiPrototype;

public sealed class ComparisonScrollChangedEventArgs : EventArgs
{
    public ComparisonScrollChangedEventArgs(int verticalOffset)
    {
        VerticalOffset = verticalOffset;
    }

    public int VerticalOffset { get; }
}

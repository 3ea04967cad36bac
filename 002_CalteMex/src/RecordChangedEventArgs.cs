/// <summary>
/// Event data carrying a non-null record that Get casts to a caller-chosen type.
/// </summary>
public sealed class RecordChangedEventArgs : EventArgs
{
    public object Record { get; }
    public RecordChangedEventArgs(object record) : base() { Record = record ?? throw new ArgumentNullException(nameof(record)); }
    public T Get<T>() where T : class => (T)Record;
}

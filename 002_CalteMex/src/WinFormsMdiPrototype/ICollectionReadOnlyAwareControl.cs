namespace WinFormsMdiPrototype
{
    /// <summary>
    /// A section control that applies the collection's read-only state itself; other controls get
    /// the generic CollectionReadOnlyUi treatment.
    /// </summary>
    public interface ICollectionReadOnlyAwareControl
    {
        bool IsCollectionReadOnly { get; }

        void SetCollectionReadOnly(bool isReadOnly);
    }
}

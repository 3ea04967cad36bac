namespace FossilCatalog.WinForms.UI.Sections
{
    /// <summary>An editor of one keyed, titled section of a record: loads it, validates it and saves it back.</summary>
    public interface ISectionEditor<TRecord>
    {
        string Key { get; }
        string Title { get; }

        void LoadFrom(TRecord record);

        void SaveTo(TRecord record);

        bool ValidateSection(out string error);
    }
}

namespace CalteMex.UI
{
    /// <summary>
    /// One page of the Options dialog. Path places it in the navigation tree ("Environment\General"),
    /// GetControl gives the control shown on the right and Apply writes its values into the settings.
    /// </summary>
    public interface IOptionsPage
    {
        string Path { get; }
        string Title { get; }
        string Description { get; }
        Control GetControl();
        void Apply();
    }
}

using CalteMex.UI;

namespace CalteMex;

/// <summary>
/// Edits the saved display preferences without changing the active profile: which record sections
/// are shown. Save writes them through PreferencesStore; Cancel keeps the stored ones.
/// </summary>
internal sealed class ProfilePreferencesForm : Form
{
    private readonly CheckedListBox _sections = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly UserPreferences _preferences;

    public ProfilePreferencesForm()
    {
        Text = "Profile preferences — record sections";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        Size = new Size(460, 620);

        _preferences = PreferencesStore.LoadOrDefault();
        HashSet<string> enabled = _preferences.EnabledSectionKeys is { Count: > 0 }
            ? new HashSet<string>(_preferences.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase)
            : SectionCatalog.DefaultSetOrBeginner(_preferences.Profile);
        foreach (SectionOption option in SectionCatalog.All)
            _sections.Items.Add(option, enabled.Contains(option.Key));

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var save = new Button { Text = "Save", AutoSize = true };
        var defaults = new Button { Text = "Profile defaults", AutoSize = true };
        save.Click += (_, _) => SaveAndClose();
        defaults.Click += (_, _) =>
        {
            HashSet<string> set = SectionCatalog.DefaultSetOrBeginner(_preferences.Profile);
            for (int i = 0; i < _sections.Items.Count; i++)
                _sections.SetItemChecked(i, set.Contains(((SectionOption)_sections.Items[i]).Key));
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        buttons.Controls.Add(defaults);
        CancelButton = cancel;

        Controls.Add(_sections);
        Controls.Add(buttons);
    }

    private void SaveAndClose()
    {
        _preferences.EnabledSectionKeys = new HashSet<string>(
            _sections.CheckedItems.Cast<SectionOption>().Select(option => option.Key),
            StringComparer.OrdinalIgnoreCase);
        PreferencesStore.Save(_preferences);
        DialogResult = DialogResult.OK;
        Close();
    }
}

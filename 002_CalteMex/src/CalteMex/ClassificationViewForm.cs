/*
 * Shows a rank-to-value dictionary as a two-column, read-only details list inside a sizable tool
 * window.
 */
namespace CalteMex;

public class ClassificationViewForm : Form
{
    private readonly ListView _list;

    public ClassificationViewForm()
    {
        Text = "Classification scientifique";
        Width = 420;
        Height = 300;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };

        _list.Columns.Add("Rang", 140);
        _list.Columns.Add("Valeur", 240);

        Controls.Add(_list);
    }

    /// <summary>
    /// Rebuilds the list on every call, one row per entry in the dictionary's enumeration order,
    /// showing blank values as a dash; BeginUpdate and EndUpdate hold back redrawing during the
    /// refill.
    /// </summary>
    public void DisplayClassification(Dictionary<string, string> classification)
    {
        _list.BeginUpdate();
        _list.Items.Clear();

        foreach (var kv in classification)
        {
            var item = new ListViewItem(kv.Key);
            item.SubItems.Add(string.IsNullOrWhiteSpace(kv.Value) ? "—" : kv.Value);
            _list.Items.Add(item);
        }

        _list.EndUpdate();
    }
}

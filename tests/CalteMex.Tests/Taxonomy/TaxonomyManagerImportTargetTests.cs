using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Taxonomy;

/// <summary>Tools > Data Managers > Taxonomy Manager, used as the user does.</summary>
public sealed class TaxonomyManagerImportTargetTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "caltemex-taxman-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Import_lineage_targets_the_selected_profile_whose_name_holds_a_space()
    {
        // The collection setup names a site's taxonomy profile "<site> Taxonomy".
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "Charmouth Taxonomy.json"), "{\"Kingdoms\":[]}");

        string? target = null;
        using var manager = new CalteMex.TaxonomyManagerForm(_folder);
        using var user = new Timer { Interval = 200 };
        int step = 0;
        user.Tick += (_, _) =>
        {
            step++;
            Form? top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible);
            if (top is global::TaxonomyImpact.LineageImportForm importer)
            {
                target = All(importer).OfType<Label>().Select(label => label.Text).FirstOrDefault(text => text.StartsWith("Target taxonomy profile:"));
                importer.Close();
            }
            else if (step == 3)
            {
                // Clicked after the tick returns: the timer does not tick again while a handler waits in a dialog.
                manager.BeginInvoke(new Action(All(manager).OfType<Button>().Single(button => button.Text == "Import lineage...").PerformClick));
            }
            else if (step == 10 || step > 50)
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    form.Close();
            }
        };
        user.Start();
        manager.ShowDialog();
        user.Stop();

        Assert.Equal("Target taxonomy profile: Charmouth Taxonomy", target);
    }
}

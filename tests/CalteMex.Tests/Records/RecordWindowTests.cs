using CalteMex.Tests.Collections;
using WinFormsMdiPrototype;

namespace CalteMex.Tests.Records;

/// <summary>The record windows as the user works in them: their menus and dialogs.</summary>
[Collection("CalteMex data folder")]
public class RecordWindowTests
{
    [Fact]
    public void The_site_window_panels_menu_names_each_panel_by_its_title()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Sites", "Charmouth.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "Charmouth" } }""");
        DismissPanelTour();

        using var form = new FossilSiteViewForm(path);
        using var answer = AnswerDialogs(form);
        form.Show();
        Pump(TimeSpan.FromMilliseconds(500));

        var panels = form.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Panels");
        string[] names = panels.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.Text).ToArray();
        Assert.Contains("Record Identity", names);
        Assert.DoesNotContain(names, name => name.Contains(';'));
    }

    internal static void DismissPanelTour()
    {
        AppSettings settings = AppSettingsStore.Reload();
        settings.Guidance.CommonPanelControlsTourDismissed = true;
        AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
    }

    /// <summary>Closes any modal box the window opens, so a test never waits on one.</summary>
    internal static System.Windows.Forms.Timer AnswerDialogs(Form owner)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Modal).ToList())
                dialog.Close();
        };
        timer.Start();
        return timer;
    }

    internal static void Pump(TimeSpan time)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed < time)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

using System.Reflection;
using CalteMex.AppInfrastructure;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure;
using CalteMex.Distribution;
using CalteMex.Storage;
using TaxonomyImpact;
using WinFormsMdiPrototype;
using CalteMex.Tests.Collections;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.MainWindow;

/// <summary>The first site window of a fresh data folder, which opens with the panel tour.</summary>
[Collection("CalteMex data folder")]
public sealed class SiteWindowTourTests : IDisposable
{
    private readonly CollectionTestFolder _folder = new();

    public SiteWindowTourTests()
    {
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
    }

    public void Dispose()
    {
        _folder.Dispose();
    }

    [Fact]
    public void The_panel_tour_opens_over_the_loaded_site_and_no_save_error_shows()
    {
        var plan = new CollectionSetupPlan
        {
            Collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = _folder.Combine("JC"), OwnershipCategory = CollectionOwnershipCategory.Personal },
            Sites = { new SiteSetupDefinition { SiteName = "Charmouth", GeologyProfile = "Charmouth Geology", TaxonomyProfile = "Charmouth Taxonomy" } }
        };
        new CollectionSetupExecutionService().Execute(plan, null, new List<CollectionDefinition>());
        string sitePath = new CollectionStructureService(null, null).Load(plan.Collection).Sites[0].FilePath;
        string created = File.ReadAllText(sitePath);
        // Panels whose first fill once started the window's two second save timer.
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.UnionWith(new[] { "RecordIdentity", "SiteVisit", "Lithostratigraphic" });
        CalteMex.UI.PreferencesStore.Save(prefs);
        CommonPanelTour.ResetSession();

        using var form = new CalteMex.MainForm();
        string? designationAtTour = null;
        int tourTicks = 0;
        var messages = new List<string>();
        using var answer = new Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToList())
            {
                if (dialog is global::App.Dialogs.LicenseAcceptanceForm)
                {
                    foreach (CheckBox box in All(dialog).OfType<CheckBox>())
                        box.Checked = true;
                    All(dialog).OfType<Button>().Single(button => button.Text == "Accept").PerformClick();
                }
                else if (dialog is ControlsTourForm)
                {
                    // What the site window shows under the tour; the tour stays up past the window's two second save timer.
                    designationAtTour ??= Designation(form.MdiChildren.OfType<FossilSiteViewForm>().Single()).Text;
                    if (++tourTicks > 30)
                        dialog.Close();
                }
                else
                {
                    if (form.MdiChildren.Length > 0)
                        messages.Add(dialog.Text);
                    dialog.Close();
                }
            }
        };
        answer.Start();
        form.Show();
        Pump(TimeSpan.FromSeconds(1));

        // As the index does: open the site window, then load the record into it.
        var site = (FossilSiteViewForm)typeof(CalteMex.MainForm).GetMethod("OpenSiteView", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object?[] { "Charmouth.json", sitePath })!;
        site.LoadRecord(sitePath);
        Pump(TimeSpan.FromSeconds(4));

        Assert.Equal("Charmouth", designationAtTour);
        Assert.Empty(messages);
        Assert.Equal(created, File.ReadAllText(sitePath));
    }

    private static TextBox Designation(FossilSiteViewForm site)
        => (TextBox)typeof(RecordIdentityControl).GetField("val_Designation", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(All(site).OfType<RecordIdentityControl>().Single())!;
}

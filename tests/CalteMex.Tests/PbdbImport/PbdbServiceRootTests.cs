/*
 * Points the PBDB and WoRMS clients at a local HttpListener through two environment variables and
 * checks the request paths they build. It then drives the new-collection wizard's site grid to
 * check that choosing a state asks for formations by the state's plain value, not by its shown
 * text with a count. Serve supplies the fake service. ResumeHere, the queued context and PumpUntil
 * make async lookups resume on the test thread while its message loop is pumped. Both tests clear
 * the variables in finally blocks, so later tests see the default roots.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using App.Dialogs;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Geology.Import;
using FreePreview;

namespace CalteMex.Tests.PbdbImport;

public class PbdbServiceRootTests
{
    [Fact]
    public async Task PbdbAndWormsClientsAskTheRootsSetByTheEnvironment()
    {
        // Requests arrive on the listener's background task, so the list is only touched under a
        // lock.
        var paths = new List<string>();
        using HttpListener listener = Serve(out string root, request =>
        {
            lock (paths) paths.Add(request.Url!.AbsolutePath);
            // WoRMS paths get an empty JSON array, and every other path gets an object with empty
            // records.
            return request.Url.AbsolutePath.StartsWith("/rest/") ? "[]" : "{\"records\":[]}";
        });
        // One root ends with a slash and the other does not, and the expected paths show that
        // neither join doubles or drops a slash.
        Environment.SetEnvironmentVariable("CALTEMEX_PBDB_URL", root + "pbdb/data1.2/");
        Environment.SetEnvironmentVariable("CALTEMEX_WORMS_URL", root + "worms/rest");
        try
        {
            // The calls are awaited one after another, so the recorded paths follow call order:
            // config.json for the countries, occs/list.json for the taxa, then the WoRMS name
            // lookup.
            using (var service = new PbdbGeologyImportService(null))
                await service.GetCountriesAsync(true, null, CancellationToken.None);
            await new PbdbTaxonomyClient().FetchTaxaAsync(new PbdbQuery { BaseName = "Ammonitida" }, CancellationToken.None);
            using (var worms = new WormsClient())
                await worms.SearchByNameAsync("Hildoceras");
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALTEMEX_PBDB_URL", null);
            Environment.SetEnvironmentVariable("CALTEMEX_WORMS_URL", null);
        }

        Assert.Equal(new[] { "/pbdb/data1.2/config.json", "/pbdb/data1.2/occs/list.json", "/worms/rest/AphiaRecordsByName/Hildoceras" }, paths);
        // With no variable set, the import service falls back to this root, which has no trailing
        // slash.
        Assert.Equal("https://paleobiodb.org/data1.2", PbdbGeologyImportService.DefaultServiceRoot);
    }

    [Fact]
    public void NewCollectionWizardAsksFormationsOfTheChosenStateByItsPbdbValue()
    {
        var formationStates = new List<string?>();
        using HttpListener listener = Serve(out string root, request =>
        {
            if (request.Url!.AbsolutePath.EndsWith("config.json"))
                return "{\"records\":[{\"country_code\":\"GB\",\"country_name\":\"United Kingdom\"}]}";
            // The same state comes back twice, which is why the grid shows it as "England (2)".
            if (request.QueryString["show"] == "loc")
                return "{\"records\":[{\"state\":\"England\"},{\"state\":\"England\"}]}";
            // Any other request is taken as the formation lookup, and its state parameter is
            // recorded.
            lock (formationStates) formationStates.Add(request.QueryString["state"]);
            return "{\"records\":[{\"formation\":\"Blue Lias\"}]}";
        });
        Environment.SetEnvironmentVariable("CALTEMEX_PBDB_URL", root + "data1.2/");
        // The current context is saved so the finally block can restore it after ResumeHere has
        // replaced it.
        SynchronizationContext? context = SynchronizationContext.Current;
        string folder = Path.Combine(Path.GetTempPath(), "caltemex-wizard-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var wizard = new NewCollectionWizardForm(Array.Empty<CollectionDefinition>(), folder);
            wizard.Show();
            // Showing the wizard creates controls, which install their own context again, so the
            // queued one is put back before any lookup starts.
            ResumeHere();
            // The wizard's private fields are reached by reflection.
            Field<TextBox>(wizard, "_collectionName").Text = "Lias Ammonites";
            // Next moves to the sites page, whose grid starts the country lookup.
            WindowTestSupport.All(wizard).OfType<Button>().Single(button => button.Text == "Next >").PerformClick();
            DataGridView grid = Field<DataGridView>(wizard, "_sitesGrid");

            Choose(grid, "Country", "United Kingdom");
            Choose(grid, "ProvinceState", "England (2)");
            // Returns after 20 seconds even if no formation lookup arrived, which leaves the
            // assertions below to fail.
            PumpUntil(() => formationStates.Count > 0);

            // Exactly one formation lookup was made, and it asked for "England" without the count.
            Assert.Equal(new[] { "England" }, formationStates);
            // The bound row stores the plain value too.
            Assert.Equal("England", ((SiteRow)grid.Rows[0].DataBoundItem).ProvinceState);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALTEMEX_PBDB_URL", null);
            SynchronizationContext.SetSynchronizationContext(context);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    /// <summary>The user opens the cell's drop-down and picks the item shown with that text.</summary>
    private static void Choose(DataGridView grid, string column, string shown)
    {
        // Waits until the grid is enabled and this column's cell has a non-empty list to choose
        // from.
        PumpUntil(() => grid.Enabled && ((grid.Rows[0].Cells[column] as DataGridViewComboBoxCell)?.DataSource as System.Collections.IList)?.Count > 0);
        grid.CurrentCell = grid.Rows[0].Cells[column];
        // BeginEdit creates the editing combo box, and that new control installs its own context,
        // hence the second ResumeHere.
        grid.BeginEdit(true);
        ResumeHere();
        var combo = (ComboBox)grid.EditingControl;
        // FindStringExact matches the displayed text and returns -1 when nothing matches, which
        // leaves the combo with no selection.
        combo.SelectedIndex = combo.FindStringExact(shown);
        // Marking the cell dirty and then ending the edit commits the choice the way a user's pick
        // would, and that commit starts the next lookup.
        grid.NotifyCurrentCellDirty(true);
        grid.EndEdit();
    }

    private static void PumpUntil(Func<bool> done)
    {
        // Each pass puts the queued context back, runs every continuation posted so far on this
        // thread, then pumps messages for 100 ms.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            ResumeHere();
            while (Resumptions.Queue.TryDequeue(out (SendOrPostCallback Callback, object? State) next))
                next.Callback(next.State);
            WindowTestSupport.Pump(TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// A single context shared by both tests and by every call to ResumeHere.
    /// </summary>
    private static readonly QueuedContext Resumptions = new();

    /// <summary>
    /// Mono posts Windows Forms continuations to the first thread that used Windows Forms in the
    /// process, which may be another test's, and each new control installs that context again;
    /// so before each step that starts a lookup, the lookups are made to resume here instead.
    /// </summary>
    private static void ResumeHere() => SynchronizationContext.SetSynchronizationContext(Resumptions);

    /// <summary>Holds posted continuations until PumpUntil runs them on the test's thread.</summary>
    private sealed class QueuedContext : SynchronizationContext
    {
        /// <summary>
        /// A concurrent queue, because continuations can be posted from thread-pool threads.
        /// </summary>
        internal readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Queue = new();

        /// <summary>
        /// Only Post is queued; Send keeps the base behaviour and runs the callback at once on the
        /// calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Queue.Enqueue((d, state));
    }

    /// <summary>
    /// A wrong field name ends in a NullReferenceException, because of the null-forgiving operator.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>A local HTTP server on a free port that answers every request with the given text.</summary>
    private static HttpListener Serve(out string root, Func<HttpListenerRequest, string> answer)
    {
        // Port 0 lets the system pick a free port; the probe is stopped at once so the
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        root = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        // Answers requests one at a time on a background task. GetContextAsync throws once the
        // listener is stopped or disposed, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The answer callback runs on this background task, not on the test's thread.
                byte[] body = Encoding.UTF8.GetBytes(answer(context.Request));
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it with the default 200 status.
                context.Response.Close();
            }
        });
        return listener;
    }
}

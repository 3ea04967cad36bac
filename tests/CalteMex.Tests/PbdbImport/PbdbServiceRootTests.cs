using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Dialogs;
using CalteMex.Geology.Import;
using FreePreview;

namespace CalteMex.Tests.PbdbImport;

public class PbdbServiceRootTests
{
    [Fact]
    public async Task PbdbAndWormsClientsAskTheRootsSetByTheEnvironment()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string root = $"http://127.0.0.1:{port}/";
        var paths = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        Task server = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url!.AbsolutePath;
                lock (paths) paths.Add(path);
                byte[] body = Encoding.UTF8.GetBytes(path.StartsWith("/rest/") ? "[]" : "{\"records\":[]}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("CALTEMEX_PBDB_URL", root + "pbdb/data1.2/");
        Environment.SetEnvironmentVariable("CALTEMEX_WORMS_URL", root + "worms/rest");
        try
        {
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
            listener.Stop();
        }

        Assert.Equal(new[] { "/pbdb/data1.2/config.json", "/pbdb/data1.2/occs/list.json", "/worms/rest/AphiaRecordsByName/Hildoceras" }, paths);
        Assert.Equal("https://paleobiodb.org/data1.2", PbdbGeologyImportService.DefaultServiceRoot);
    }
}

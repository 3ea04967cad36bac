using System.Net.Http;
using System.Reflection;
using CalteMex.Controls;
using CalteMex.Entities;

namespace CalteMex.Tests.Geology;

public class GpsMapServerTests
{
    [Fact]
    public void Gps_map_control_serves_its_map_page_on_loopback_until_it_is_disposed()
    {
        // Blocking waits: the control puts a Windows Forms context on this thread and no message
        // loop runs here; the server itself answers on pool threads.
        string mapUrl;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using (var control = new GpsMapControl2(new MuseumSpecimenRecord()))
        {
            // The control starts its page server when the live map opens.
            ((Task)Private(control, "StartMapServerAsync").Invoke(control, null)!).GetAwaiter().GetResult();
            int port = (int)typeof(GpsMapControl2).GetField("_mapServerPort", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(control)!;
            mapUrl = $"http://127.0.0.1:{port}/map?t=1";

            using HttpResponseMessage page = client.GetAsync(mapUrl).GetAwaiter().GetResult();
            using HttpResponseMessage missing = client.GetAsync($"http://127.0.0.1:{port}/elsewhere").GetAwaiter().GetResult();

            Assert.Equal(200, (int)page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
            Assert.Contains("no-store", page.Headers.CacheControl!.ToString());
            string html = page.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Assert.Contains("<!DOCTYPE html>", html);
            Assert.Contains("L.map(", html);
            Assert.Equal(404, (int)missing.StatusCode);
        }

        Assert.ThrowsAny<Exception>(() => client.GetAsync(mapUrl).GetAwaiter().GetResult());
    }

    private static MethodInfo Private(object target, string name) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
}

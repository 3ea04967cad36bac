/*
 * Starts the phone scanner's HTTP server on the loopback address and calls it with plain GET
 * requests, as a phone browser would. A scan carrying the session token and a specimen code raises
 * SpecimenScanReceived. The text the handler passes to MarkFound comes back in the page, and the
 * session becomes paired. A wrong token gets 403 and a location code gets 400, and neither reaches
 * the handler. A session created with a zero lifetime answers 410.
 */
using System.Net;
using CalteMex.LocationTracking;
using FreePreview;
using PhoneScanner;

namespace CalteMex.Tests.Locations;

public class PhoneScannerServerTests
{
    [Fact]
    public void Server_on_loopback_hands_a_scan_to_the_desktop_and_shows_its_answer()
    {
        Guid specimenId = Guid.NewGuid();
        using var server = new PhoneScannerServer(TimeSpan.FromMinutes(5), false, ExportVisibility.PublicSafe, IPAddress.Loopback);
        LookupRequest? received = null;
        server.SpecimenScanReceived += (_, request) => { received = request; request.MarkFound("P-12 Ammonite"); };
        server.Start();

        (HttpStatusCode status, string body) = Get($"http://127.0.0.1:{server.Port}/scan?token={server.Session.Token}&code={LocationScanCodeService.ForSpecimen(specimenId)}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("P-12 Ammonite opened in CalteMex.", body);
        Assert.Equal(specimenId, received!.SpecimenId);
        // The first accepted scan pairs the session.
        Assert.True(server.Session.IsPaired);
    }

    [Fact]
    public void Server_refuses_a_wrong_token_and_a_code_that_is_not_a_specimen()
    {
        using var server = new PhoneScannerServer(TimeSpan.FromMinutes(5), true, ExportVisibility.PublicSafe, IPAddress.Loopback);
        int scans = 0;
        server.SpecimenScanReceived += (_, request) => { scans++; request.MarkFound(); };
        server.Start();
        string location = LocationScanCodeService.ForLocation(Guid.NewGuid());

        Assert.Equal(HttpStatusCode.Forbidden, Get($"http://127.0.0.1:{server.Port}/scan?token=wrong&code={LocationScanCodeService.ForSpecimen(Guid.NewGuid())}").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Get($"http://127.0.0.1:{server.Port}/scan?token={server.Session.Token}&code={location}").Status);
        // Neither refused request raised SpecimenScanReceived.
        Assert.Equal(0, scans);
    }

    [Fact]
    public void Server_answers_nothing_once_the_session_has_expired()
    {
        // A zero lifetime means the session has already expired when the first request arrives.
        using var server = new PhoneScannerServer(TimeSpan.Zero, false, ExportVisibility.PublicSafe, IPAddress.Loopback);
        server.Start();

        Assert.Equal(HttpStatusCode.Gone, Get($"http://127.0.0.1:{server.Port}/?token={server.Session.Token}").Status);
    }

    /// <summary>
    /// Error statuses surface as a WebException carrying the response; it is caught and its status
    /// returned with an empty body, while failures without a response, such as a timeout, still
    /// throw.
    /// </summary>
    private static (HttpStatusCode Status, string Body) Get(string url)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = 10000;
        // With no proxy, loopback requests go straight to the server rather than through any
        // system proxy.
        request.Proxy = null;
        try
        {
            using var response = (HttpWebResponse)request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream()!);
            return (response.StatusCode, reader.ReadToEnd());
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse response)
        {
            using (response)
                return (response.StatusCode, string.Empty);
        }
    }
}

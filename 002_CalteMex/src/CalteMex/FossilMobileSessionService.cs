/*
 * Obtains a session token for the Fossils Mobile service with a single JSON POST. The constructor
 * rejects a blank login URL and trims it. LoginAsync then sends the credentials, fails on a
 * non-success status, and returns the first non-blank string token it finds among three property
 * names. Every failure path surfaces as an exception rather than a null session.
 */
using System.Text;
using System.Text.Json;

namespace CalteMex.UI;

/// <summary>
/// Signs in to the Fossils Mobile web service: posts the user name and password as JSON to the
/// login URL and reads the session token from the answer ("token", "access_token" or
/// "accessToken").
/// </summary>
internal sealed class FossilMobileSessionService
{
    private readonly string _loginUrl;

    public FossilMobileSessionService(string loginUrl)
    {
        if (string.IsNullOrWhiteSpace(loginUrl))
            throw new InvalidOperationException("The Fossils Mobile login URL is not configured in the settings.");
        _loginUrl = loginUrl.Trim();
    }

    public sealed record FossilMobileSession(string UserName, string Token);

    public async Task<FossilMobileSession> LoginAsync(string userName, string password, TimeSpan timeout)
    {
        // Each login creates and disposes its own client, and the caller's timeout bounds the
        // whole request.
        using var client = new HttpClient { Timeout = timeout };
        // A null password is sent as an empty string.
        string body = JsonSerializer.Serialize(new Dictionary<string, string> { ["username"] = userName, ["password"] = password ?? string.Empty });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.PostAsync(_loginUrl, content).ConfigureAwait(true);
        // ConfigureAwait(true) resumes on the captured context, so callers on a UI thread can
        // touch controls after awaiting. The body is read before the status check, but a failure
        // message reports only the status code and reason.
        string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Fossils Mobile login failed ({(int)response.StatusCode} {response.ReasonPhrase}).");

        using JsonDocument document = JsonDocument.Parse(answer);
        // Names are tried in this order. An answer that is not a JSON object, or that holds only
        // blank or non-string values, falls through to the exception below. An answer that is not
        // JSON at all makes JsonDocument.Parse throw before this point.
        foreach (string name in new[] { "token", "access_token", "accessToken" })
        {
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out JsonElement token)
                && token.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(token.GetString()))
                return new FossilMobileSession(userName, token.GetString()!);
        }
        throw new InvalidOperationException("The Fossils Mobile login answer holds no session token.");
    }
}

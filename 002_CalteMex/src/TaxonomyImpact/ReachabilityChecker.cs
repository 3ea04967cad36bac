/*
 * Reports whether http or https addresses answer, sending GET requests through one shared
 * HttpClient with a 4 second timeout. Each result is cached for 30 seconds under the address
 * without query or fragment, so repeated checks within that window send no request.
 * CheckAllReachableAsync removes blank and duplicate addresses and checks the rest in parallel
 * through CheckReachableAsync.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace TaxonomyImpact;

/// <summary>
/// Checks whether web addresses answer, caching each result briefly.
/// </summary>
internal static class ReachabilityChecker
{
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Keys are compared ignoring case, so addresses differing only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// True when at least one address is given and every distinct address answers.
    /// </summary>
    public static async Task<bool> CheckAllReachableAsync(IEnumerable<string> addresses, CancellationToken cancellationToken = default)
    {
        var candidates = addresses
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty or all-blank input counts as unreachable, not as vacuously reachable.
        if (candidates.Length == 0)
            return false;

        var results = await Task.WhenAll(candidates.Select(address => CheckReachableAsync(address, cancellationToken)));
        return results.All(result => result);
    }

    /// <summary>
    /// True when an absolute http(s) address answers with a status below 500.
    /// </summary>
    public static async Task<bool> CheckReachableAsync(string address, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // Dropping query and fragment means two addresses that differ only there share one cached
        // result.
        var cacheKey = uri.GetLeftPart(UriPartial.Path);
        var checkedAt = DateTimeOffset.UtcNow;
        // An entry exactly 30 seconds old is still used.
        if (Cache.TryGetValue(cacheKey, out var cached) && checkedAt - cached.CheckedAtUtc <= CacheDuration)
            return cached.IsAvailable;

        bool available;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("CalteMex/1.0");
            request.Headers.Accept.ParseAdd("text/html,application/json,image/*,*/*;q=0.8");
            using var response = await Client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Any status below 500, including 404 or 403, counts as reachable; only server errors
            // and failures count as unreachable.
            available = (int)response.StatusCode < 500;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation not requested by the caller, such as the 4 second HttpClient timeout,
            // counts as unreachable; caller cancellation propagates instead.
            available = false;
        }
        catch (HttpRequestException)
        {
            available = false;
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            available = false;
        }

        // Failures are cached too, so an unreachable address is not retried for 30 seconds.
        Cache[cacheKey] = new CacheEntry(available, checkedAt);
        return available;
    }

    private static HttpClient CreateClient()
    {
        // .NET Framework has no SocketsHttpHandler (connect timeout, pooled-connection lifetime):
        // the 4 s request timeout below bounds the check instead.
        var client = new HttpClient(new HttpClientHandler());
        // The timeout covers the call until response headers arrive, because the request uses
        // ResponseHeadersRead.
        client.Timeout = TimeSpan.FromSeconds(4);
        return client;
    }

    private readonly record struct CacheEntry(bool IsAvailable, DateTimeOffset CheckedAtUtc);
}

// net48 has no regex source generator: this attribute keeps the [GeneratedRegex] declarations as they are,
// and each partial method's implementing part builds its Regex from the attribute on that same method.
using System.Collections.Concurrent;
using System.Reflection;

namespace System.Text.RegularExpressions;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    private static readonly ConcurrentDictionary<MethodBase, Regex> Built = new();

    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options) : this(pattern, options, Timeout.Infinite) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options, int matchTimeoutMilliseconds)
    {
        Pattern = pattern;
        Options = options;
        MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
    }

    public string Pattern { get; }

    public RegexOptions Options { get; }

    public int MatchTimeoutMilliseconds { get; }

    /// <summary>The Regex that the [GeneratedRegex] on <paramref name="method"/> describes, built once.</summary>
    public static Regex For(MethodBase method) => Built.GetOrAdd(method, m =>
    {
        var attribute = m.GetCustomAttribute<GeneratedRegexAttribute>()!;
        var timeout = attribute.MatchTimeoutMilliseconds == Timeout.Infinite
            ? Regex.InfiniteMatchTimeout
            : TimeSpan.FromMilliseconds(attribute.MatchTimeoutMilliseconds);
        return new Regex(attribute.Pattern, attribute.Options, timeout);
    });
}

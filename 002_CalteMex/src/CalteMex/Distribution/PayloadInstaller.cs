using System.Reflection;

namespace CalteMex.Distribution;

/// <summary>
/// Puts the portable package's resources in place beside the program: every manifest resource
/// named "CalteMex.Payload.&lt;folder&gt;.&lt;file&gt;" is written to &lt;folder&gt;\&lt;file&gt; under
/// the application folder when it is missing or differs in length. A package without payload
/// resources has nothing to install.
/// </summary>
public static class PayloadInstaller
{
    private const string PayloadPrefix = "CalteMex.Payload.";

    public static bool TryInstall(out string error)
    {
        error = string.Empty;
        Assembly assembly = typeof(PayloadInstaller).Assembly;
        string root = CalteMexPaths.ApplicationRoot;
        try
        {
            foreach (string name in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith(PayloadPrefix, StringComparison.Ordinal)))
            {
                string relative = name.Substring(PayloadPrefix.Length);
                int extension = relative.LastIndexOf('.');
                int folderEnd = extension > 0 ? relative.LastIndexOf('.', extension - 1) : -1;
                string target = folderEnd > 0
                    ? Path.Combine(root, Path.Combine(relative.Substring(0, folderEnd).Split('.')), relative.Substring(folderEnd + 1))
                    : Path.Combine(root, relative);

                using Stream source = assembly.GetManifestResourceStream(name)!;
                if (File.Exists(target) && new FileInfo(target).Length == source.Length)
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using FileStream output = File.Create(target);
                source.CopyTo(output);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = root + "\r\n\r\n" + ex.Message;
            return false;
        }
    }
}

using PdfSharp.Fonts;

namespace CalteMex.Pdf;

/// <summary>
/// Finds the TrueType files for the fonts the PDF report names, among the fonts this machine has:
/// the Windows font folder, then the usual font folders of other systems. A family that is not
/// installed (Segoe UI away from Windows) is drawn with the first common sans-serif family found.
/// A missing bold or italic face is simulated from the regular one.
/// </summary>
internal sealed class SpecimenPdfFontResolver : IFontResolver
{
    private static readonly Dictionary<string, string[]> KnownFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        // regular, bold, italic, bold italic
        ["Segoe UI"] = new[] { "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf" },
        ["Arial"] = new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" }
    };

    private static readonly string[][] FallbackFamilies =
    {
        new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
        new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
        new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" },
        new[] { "NotoSans-Regular.ttf", "NotoSans-Bold.ttf", "NotoSans-Italic.ttf", "NotoSans-BoldItalic.ttf" }
    };

    private readonly Lazy<Dictionary<string, string>> _installedFiles = new(FindInstalledFontFiles);

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        IEnumerable<string[]> candidates = KnownFamilies.TryGetValue(familyName ?? string.Empty, out string[]? known)
            ? new[] { known }.Concat(FallbackFamilies)
            : new[] { new[] { familyName + ".ttf", familyName + " Bold.ttf", familyName + " Italic.ttf", familyName + " Bold Italic.ttf" } }.Concat(FallbackFamilies);

        int styleIndex = (bold ? 1 : 0) + (italic ? 2 : 0);
        foreach (string[] family in candidates)
        {
            if (_installedFiles.Value.TryGetValue(family[styleIndex], out string? exact))
                return new FontResolverInfo(exact);
            if (_installedFiles.Value.TryGetValue(family[0], out string? regular))
                return new FontResolverInfo(regular, bold, italic);
        }

        return null;
    }

    /// <summary>
    /// The face name is the font file's full path, as ResolveTypeface hands it out.
    /// </summary>
    public byte[]? GetFont(string faceName) => File.Exists(faceName) ? File.ReadAllBytes(faceName) : null;

    private static Dictionary<string, string> FindInstalledFontFiles()
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? string.Empty, "Fonts"),
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(home, ".fonts"),
            Path.Combine(home, ".local", "share", "fonts"),
            "/Library/Fonts",
            "/System/Library/Fonts"
        };

        foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f)))
        {
            try
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(file);
                    if (!files.ContainsKey(name))
                        files[name] = file;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable font folder is skipped; the others still count.
            }
        }

        return files;
    }
}

// Members that .NET has and neither .NET Framework 4.8 nor Polyfill gives; call sites stay as .NET writes them.
// One file, compiled into each project (Directory.Build.props), so every project sees the same members.
using System.Runtime.CompilerServices;
using System.Text;

internal static class FrameworkShims
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, object> DescriptionTitles = new();

    extension(string text)
    {
        /// <summary>Replaces every <paramref name="oldValue"/> found under <paramref name="comparisonType"/>.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (comparisonType == StringComparison.Ordinal) return text.Replace(oldValue, newValue);
            StringBuilder result = new();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(StringSplitOptions)
    {
        /// <summary>
        /// .NET Framework's Split rejects any flag beyond RemoveEmptyEntries, so here it adds none:
        /// its callers here split on white space, where no entry has any to trim.
        /// </summary>
        public static StringSplitOptions TrimEntries => StringSplitOptions.None;
    }

    extension(TextBox textBox)
    {
        /// <summary>The cue text of an empty box: .NET's Windows Forms has it, .NET Framework's has not.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out string? text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value ?? string.Empty);
            }
        }
    }

    extension(Path)
    {
        /// <summary>
        /// True for a path fixed to one drive or share (C:\a, \\server\share) and, on Unix, for
        /// one that starts at the root; false for relative paths and for \a or C:a.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
            if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')) return true;
            return Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>.NET's dialog can show its description as the title; .NET Framework's keeps the value only.</summary>
        public bool UseDescriptionForTitle
        {
            get => DescriptionTitles.TryGetValue(dialog, out _);
            set
            {
                DescriptionTitles.Remove(dialog);
                if (value) DescriptionTitles.Add(dialog, new object());
            }
        }
    }

    extension(Application)
    {
        /// <summary>
        /// .NET Framework takes the DPI mode from the application manifest, not at run time, so this
        /// applies nothing and answers false, as .NET does when the mode cannot be set.
        /// </summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode highDpiMode) => false;
    }
}

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of .NET's Windows Forms, for Application.SetHighDpiMode above.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

// Members that .NET has and neither .NET Framework 4.8 nor Polyfill gives; call sites stay as .NET writes them.
// One file, compiled into each project (Directory.Build.props), so every project sees the same members.
using System.Runtime.CompilerServices;
using System.Text;

internal static class FrameworkShims
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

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

    extension(Control control)
    {
        /// <summary>
        /// .NET's Windows Forms takes an Action here, so an anonymous method binds; .NET Framework's
        /// takes only a Delegate.
        /// </summary>
        public IAsyncResult BeginInvoke(Action method) => control.BeginInvoke((Delegate)method);
    }

    extension(Task task)
    {
        /// <summary>True when the task ran to completion (not faulted, not cancelled).</summary>
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}

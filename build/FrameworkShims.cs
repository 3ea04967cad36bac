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
        /// True for a path fixed to a drive or share ("C:\x", "\\server\x") or, where '/' is the
        /// separator, for one that starts at the root; "C:x" and "\x" hang on the current drive.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            static bool IsSeparator(char c) => c == '\\' || c == '/';
            if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])) return true;
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])) return true;
            return Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// .NET's dialog can show its Description as the window title; .NET Framework's shows the
        /// description above the folder tree only, so the setting is kept and changes nothing.
        /// </summary>
        public bool UseDescriptionForTitle
        {
            get => DescriptionTitles.TryGetValue(dialog, out _);
            set
            {
                DescriptionTitles.Remove(dialog);
                if (value) DescriptionTitles.Add(dialog, dialog);
            }
        }
    }
    extension(Math)
    {
        /// <summary>Inverse hyperbolic sine, which .NET Framework's Math lacks.</summary>
        public static double Asinh(double x) => Math.Log(x + Math.Sqrt(x * x + 1.0));
    }

    extension(System.Net.Sockets.TcpListener listener)
    {
        /// <summary>
        /// Accepts a connection until the token is cancelled. .NET Framework's accept takes no token,
        /// so cancelling stops the listener, which ends the pending accept.
        /// </summary>
        public async ValueTask<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }

    extension(System.Security.Cryptography.RSA rsa)
    {
        /// <summary>
        /// Imports an RSA public key from PEM text: "PUBLIC KEY" (SubjectPublicKeyInfo) or
        /// "RSA PUBLIC KEY" (PKCS#1), as .NET's RSA.ImportFromPem does for public keys.
        /// </summary>
        public void ImportFromPem(string input)
        {
            string text = input ?? throw new ArgumentNullException(nameof(input));
            int begin = text.IndexOf("-----BEGIN ", StringComparison.Ordinal);
            int labelEnd = begin < 0 ? -1 : text.IndexOf("-----", begin + 11, StringComparison.Ordinal);
            if (begin < 0 || labelEnd < 0) throw new ArgumentException("No PEM-encoded key was found.", nameof(input));
            string label = text.Substring(begin + 11, labelEnd - begin - 11);
            int end = text.IndexOf("-----END " + label + "-----", labelEnd, StringComparison.Ordinal);
            if (end < 0) throw new ArgumentException("The PEM key is not terminated.", nameof(input));
            byte[] der = Convert.FromBase64String(text.Substring(labelEnd + 5, end - labelEnd - 5));
            int position = 0;
            if (label == "PUBLIC KEY")
            {
                // SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING { RSAPublicKey } }
                ReadDer(der, ref position, 0x30);
                int algorithmLength = ReadDer(der, ref position, 0x30);
                position += algorithmLength;
                ReadDer(der, ref position, 0x03);
                position++; // unused-bits byte of the BIT STRING
            }
            else if (label != "RSA PUBLIC KEY")
                throw new ArgumentException("Only RSA public keys are supported.", nameof(input));

            // RSAPublicKey: SEQUENCE { modulus INTEGER, publicExponent INTEGER }
            ReadDer(der, ref position, 0x30);
            byte[] modulus = ReadDerInteger(der, ref position);
            byte[] exponent = ReadDerInteger(der, ref position);
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = modulus, Exponent = exponent });
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// .NET's folder the dialog opens in. .NET Framework's dialog opens at its SelectedPath,
        /// so the value is kept there.
        /// </summary>
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }
    }

    extension(System.Drawing.Graphics graphics)
    {
        /// <summary>.NET's FillPie overload for a RectangleF, which .NET Framework lacks.</summary>
        public void FillPie(System.Drawing.Brush brush, System.Drawing.RectangleF rect, float startAngle, float sweepAngle)
            => graphics.FillPie(brush, rect.X, rect.Y, rect.Width, rect.Height, startAngle, sweepAngle);
    }

    private static int ReadDer(byte[] der, ref int position, byte expectedTag)
    {
        if (position >= der.Length || der[position++] != expectedTag)
            throw new System.Security.Cryptography.CryptographicException("The key is not valid DER.");
        int length = der[position++];
        if (length > 0x7F)
        {
            int count = length & 0x7F;
            length = 0;
            for (int i = 0; i < count; i++) length = (length << 8) | der[position++];
        }
        if (length < 0 || position + length > der.Length)
            throw new System.Security.Cryptography.CryptographicException("The key is not valid DER.");
        return length;
    }

    private static byte[] ReadDerInteger(byte[] der, ref int position)
    {
        int length = ReadDer(der, ref position, 0x02);
        int start = position;
        position += length;
        // A leading zero only keeps the INTEGER positive; the key parameters are unsigned.
        while (length > 1 && der[start] == 0) { start++; length--; }
        byte[] value = new byte[length];
        Array.Copy(der, start, value, 0, length);
        return value;
    }

    extension(Task task)
    {
        /// <summary>True when the task ran to completion (not faulted, not cancelled).</summary>
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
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

/*
 * Checks and normalizes web addresses and local file paths, and opens either one through the
 * shell, reporting problems in message boxes owned by the given window. The Try methods only
 * validate and return a message; the Open methods call them, check that a file exists where
 * needed, and then hand the target to StartShellTarget. Each opener returns false after showing a
 * message, except OpenResource with a null resource, which returns false without one.
 */
using System.Diagnostics;
using CalteMex.OnlineResources;

namespace PhoneScanner;

internal static class ResourceTargetHelper
{
    public static bool TryValidateWebAddress(
        string value,
        out string normalizedUrl,
        out string errorMessage)
    {
        // Null counts as empty; on failure normalizedUrl still holds the trimmed input.
        normalizedUrl = (value ?? string.Empty).Trim();
        errorMessage = string.Empty;

        if (normalizedUrl.Length == 0)
        {
            errorMessage = "Enter a web address.";
            return false;
        }

        if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp &&
             uri.Scheme != Uri.UriSchemeHttps))
        {
            errorMessage = "The address must be a valid http:// or https:// URL.";
            return false;
        }

        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    public static bool TryValidateLocalPath(
        string value,
        out string normalizedPath,
        out string errorMessage)
    {
        // Whitespace is trimmed, then all leading and trailing double quotes are removed, so
        // "\"C:\a.pdf\"" becomes C:\a.pdf.
        normalizedPath = (value ?? string.Empty).Trim().Trim('"');
        errorMessage = string.Empty;

        if (normalizedPath.Length == 0)
        {
            errorMessage = "Select or enter a local file.";
            return false;
        }

        try
        {
            // Variables are expanded before the qualification check, so "%USERPROFILE%\b.pdf"
            // passes when the variable is defined, while an undefined variable stays literal and
            // fails.
            normalizedPath = Environment.ExpandEnvironmentVariables(normalizedPath);
            // Relative and drive-relative forms such as "b.pdf", "C:b.pdf" and "\b.pdf" are
            // rejected here.
            if (!Path.IsPathFullyQualified(normalizedPath))
            {
                errorMessage =
                    "Enter a full file path, for example D:\\Fossiles\\Books\\MM8403.PDF.";
                return false;
            }

            // This resolves "." and ".." segments, so "C:\a\..\b.pdf" becomes "C:\b.pdf"; it does
            // not check that the file exists.
            normalizedPath = Path.GetFullPath(normalizedPath);
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is PathTooLongException)
        {
            errorMessage = "The local file path is not valid.";
            return false;
        }
    }

    /// <summary>
    /// The resource is routed by IsLocalFile to the matching opener; the Enabled flag is not
    /// checked.
    /// </summary>
    public static bool OpenResource(
        IWin32Window owner,
        OnlineResourceLink resource)
    {
        if (resource is null)
        {
            return false;
        }

        if (!resource.IsLocalFile)
        {
            return OpenWebResource(owner, resource.Url, resource.Name);
        }

        return OpenLocalFile(owner, resource.LocalPath, resource.Name);
    }

    public static bool OpenWebResource(
        IWin32Window owner,
        string value,
        string? displayName = null)
    {
        if (!TryValidateWebAddress(
                value,
                out string url,
                out string errorMessage))
        {
            ShowValidationError(owner, errorMessage);
            return false;
        }

        return StartShellTarget(owner, url, displayName, "resource");
    }

    public static bool OpenLocalFile(
        IWin32Window owner,
        string value,
        string? displayName = null)
    {
        if (!TryValidateLocalPath(
                value,
                out string path,
                out string errorMessage))
        {
            ShowValidationError(owner, errorMessage);
            return false;
        }

        // Existence is checked at open time, and the message shows the full normalized path.
        if (!File.Exists(path))
        {
            MessageBox.Show(
                owner,
                "The file could not be found:\r\n\r\n" + path +
                "\r\n\r\nThe drive, network location, or file may currently be unavailable.",
                "Resource",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        return StartShellTarget(owner, path, displayName, "file");
    }

    /// <summary>
    /// UseShellExecute hands the target to the shell's default handler for that URL or file type.
    /// Any failure is caught and shown as an error, and false is returned.
    /// </summary>
    private static bool StartShellTarget(
        IWin32Window owner,
        string target,
        string? displayName,
        string kind)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });

            return true;
        }
        catch (Exception ex)
        {
            // A display name of " Atlas " gives "'Atlas'", while a null display name with kind
            // "file" gives "the file".
            string subject = string.IsNullOrWhiteSpace(displayName)
                ? "the " + kind
                : "'" + displayName.Trim() + "'";

            MessageBox.Show(
                owner,
                "CalteMex could not open " + subject + ".\r\n\r\n" + ex.Message,
                "Resource",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return false;
        }
    }

    private static void ShowValidationError(
        IWin32Window owner,
        string errorMessage)
    {
        MessageBox.Show(
            owner,
            errorMessage,
            "Resource",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }
}

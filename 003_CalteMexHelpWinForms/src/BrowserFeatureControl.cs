using Microsoft.Win32;

namespace CalteMex.Help.WinForms;

/// <summary>
/// Keeps the embedded WebBrowser control in IE11 Edge mode for the helper process
/// without changing the compiled help pages.
/// </summary>
public static class BrowserFeatureControl
{
    private const string FeatureKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
    private const int Ie11EdgeMode = 11001;

    /// <summary>
    /// Configures IE feature control for the current process executable name.
    /// </summary>
    public static void ConfigureForCurrentProcess()
    {
        try
        {
            // The feature key matches processes by executable file name alone, so the path is
            // stripped; a null process path leaves nothing to register.
            var processName = Path.GetFileName(Environment.ProcessPath);
            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            // Writing under the current user needs no elevation, and CreateSubKey opens the key
            // when it already exists.
            using var key = Registry.CurrentUser.CreateSubKey(FeatureKey, writable: true);
            key?.SetValue(processName, Ie11EdgeMode, RegistryValueKind.DWord);
        }
        catch
        {
            // Rendering mode is a best-effort host integration; help can still be browsed.
        }
    }
}

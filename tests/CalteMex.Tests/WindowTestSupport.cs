namespace CalteMex.Tests;

/// <summary>What the tests that open the program's windows share.</summary>
internal static class WindowTestSupport
{
    /// <summary>Every control under the parent, depth first.</summary>
    internal static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>Lets the windows handle their messages and timers for the given time.</summary>
    internal static void Pump(TimeSpan time)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed < time)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>The user ticked "Do not show this again" in the panel tour a record window opens with.</summary>
    internal static void DismissPanelTour()
    {
        AppSettings settings = AppSettingsStore.Reload();
        settings.Guidance.CommonPanelControlsTourDismissed = true;
        AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
    }
}

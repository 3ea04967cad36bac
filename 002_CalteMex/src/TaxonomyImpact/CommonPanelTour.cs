/*
 * Shows the controls tour dialog at most once per session, and not at all once the guidance
 * settings record it as finished or dismissed. The session flag is set before the dialog opens, so
 * any later call returns at once; ResetSession clears the flag so the next call checks the saved
 * settings again.
 */
using System.Windows.Forms;
using System.ComponentModel;
using CalteMex.AppInfrastructure;

namespace TaxonomyImpact
{
    internal static class CommonPanelTour
    {
        private static bool _shownThisSession;

        public static void ResetSession()
        {
            _shownThisSession = false;
        }

        public static void ShowIfNeeded(Form owner)
        {
            if (owner is null || owner.IsDisposed || _shownThisSession || IsDesignMode(owner))
            {
                return;
            }

            var settings = AppSettingsStore.Load();
            var guidance = settings.Guidance;
            if (guidance.CommonPanelControlsTourCompleted || guidance.CommonPanelControlsTourDismissed)
            {
                return;
            }

            _shownThisSession = true;
            using var tour = new ControlsTourForm();
            tour.ShowDialog(owner);

            // Finishing also clears an earlier dismissal. Closing without finishing or choosing
            // do-not-show-again saves nothing, so the tour can appear in a later session.
            if (tour.Completed)
            {
                guidance.CommonPanelControlsTourCompleted = true;
                guidance.CommonPanelControlsTourDismissed = false;
                AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
            }
            else if (tour.DoNotShowAgain)
            {
                guidance.CommonPanelControlsTourDismissed = true;
                AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
            }
        }
        private static bool IsDesignMode(Control control)
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime
                || (control.Site?.DesignMode ?? false);
        }
    }
}

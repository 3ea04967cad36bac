/*
 * Runs the form's signed update check and provides folder and file enumeration helpers.
 * RunAutomaticUpdateCheckAsync waits eight seconds, checks that the form, the configuration, open
 * dialogs and the throttle allow a check, then calls CheckForUpdatesAsync in silent mode.
 * CheckForUpdatesAsync asks CalteMexUpdateService for a result and either shows the update
 * notification or reports the result message, with message boxes only for manual checks. The
 * remaining helpers lazily yield visible subfolder names, de-duplicated existing directory paths,
 * and taxonomy JSON files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using CalteMex.Updates;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        private async Task CheckForUpdatesAsync(bool automatic, CancellationToken cancellationToken)
        {
            try
            {
                var result = await CalteMexUpdateService.CheckAsync(cancellationToken);
                // The await may finish after the form closed or the token was cancelled, so
                // returning here keeps the code from using a disposed form.
                if (cancellationToken.IsCancellationRequested || IsDisposed || Disposing)
                    return;

                if (!result.UpdateAvailable || result.Manifest == null)
                {
                    // The notification is hidden only when the service is configured and the
                    // message matches this exact text (ordinal comparison); any other no-update
                    // result leaves an existing notification as it is.
                    if (result.IsConfigured
                        && string.Equals(result.Message, "This installation is up to date.", StringComparison.Ordinal))
                    {
                        HideUpdateNotification();
                    }

                    // Automatic checks stay silent. Manual checks show the message, with a warning
                    // icon when updates are not configured.
                    if (!automatic)
                    {
                        MessageBox.Show(
                            this,
                            result.Message,
                            "CalteMex Signed Updates",
                            MessageBoxButtons.OK,
                            result.IsConfigured ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }

                    return;
                }

                // The notification appears in both modes, but only a manual check goes on to offer
                // the download.
                ShowUpdateNotification(result.Manifest);
                if (!automatic)
                {
                    PromptUpdateDownload();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException
                                       || ex is InvalidOperationException
                                       || ex is IOException
                                       || ex is UnauthorizedAccessException
                                       || ex is FormatException
                                       || ex is Win32Exception)
            {
                // Only the listed exception types reach this handler; any others propagate to the
                // caller.
                if (automatic)
                    return;

                MessageBox.Show(
                    this,
                    "The signed update check could not be completed. No update was downloaded or installed.\r\n\r\n" + ex.Message,
                    "CalteMex Signed Updates",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private async Task RunAutomaticUpdateCheckAsync()
        {
            // Cancelling this field's token ends the delay or the check quietly through the
            // filtered catch below.
            var cancellationToken = _automaticUpdateCheckCancellation.Token;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);

                // A visible modal form blocks the check, so no update message lands on top of an
                // open dialog.
                if (IsDisposed
                    || Disposing
                    || !CalteMexUpdateService.IsConfigured
                    || Application.OpenForms.Cast<Form>().Any(form => form.Visible && form.Modal)
                    || !UpdateCheckThrottle.ShouldRunAutoUpdateCheck("Free", DateTimeOffset.UtcNow))
                {
                    return;
                }

                // The catch-all below swallows every other exception, so a failed automatic check
                // never surfaces.
                await CheckForUpdatesAsync(true, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
            }
        }

        private static IEnumerable<string> EnumerateVisibleSubfolderNames(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                yield break;

            List<string> directories;
            try
            {
                // The list is built inside the try because C# forbids yield return in a try that
                // has a catch; an enumeration failure ends the sequence empty.
                directories = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();
            }
            catch
            {
                yield break;
            }

            foreach (var directory in directories)
            {
                try
                {
                    // Directories whose attributes cannot be read are skipped, just like hidden
                    // ones.
                    if ((new DirectoryInfo(directory).Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                        continue;
                }
                catch
                {
                    continue;
                }

                var name = Path.GetFileName(directory);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                yield return name.Trim();
            }
        }

        private IEnumerable<string> GetDistinctPaths(IEnumerable<string> candidates)
        {
            // Paths are compared without regard to case, so "C:\Data" and "c:\DATA" yield only
            // once.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                foreach (var path in GetMatchingCandidates(candidate))
                {
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    string fullPath;
                    try
                    {
                        fullPath = Path.GetFullPath(path);
                    }
                    catch
                    {
                        continue;
                    }

                    // Only existing directories are returned, and the first occurrence wins, so
                    // the candidate order is kept.
                    if (!Directory.Exists(fullPath) || !seenPaths.Add(fullPath))
                        continue;

                    yield return fullPath;
                }
            }
        }

        private static IEnumerable<string> EnumerateTaxonomyJsonFiles(string taxonomyRoot)
        {
            // The search is recursive, and exceptions are not caught here; they surface to whoever
            // iterates.
            foreach (var file in Directory.EnumerateFiles(taxonomyRoot, "*.json", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file).StartsWith("~", StringComparison.OrdinalIgnoreCase))
                    continue;

                yield return file;
            }
        }
    }
}

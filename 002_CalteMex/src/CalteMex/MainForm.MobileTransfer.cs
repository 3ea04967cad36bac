/*
 * Sends the specimen records selected in the main window to the Fossils Mobile site, either
 * through a web import service or over FTP. Before sending, it checks the feature licence, that
 * the window is in Specimens mode, and that every selected JSON file lies under the active Fossils
 * folder. The user then picks the sections to send and reviews a preview where rows can be checked
 * or unchecked. Each checked record is copied, keeping only the chosen sections, into a
 * timestamped temp folder and uploaded; in FTP mode unchecked rows are deleted remotely. Results
 * are counted per item and reported in the status bar and a dialog, and the temp folder and
 * preview items are cleaned up at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Integration;
using CalteMex.Licensing;
using CalteMex.UI;
using WinFormsMdiPrototype;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Only Specimens allows the mobile transfer below. The explicit values fix Specimens at 0
        /// and Sites at 1.
        /// </summary>
        private enum CollectionKind
        {
            Specimens = 0,
            Sites = 1
        }

        /// <summary>
        /// Each constant's value equals its own name, so comparing a command string against these
        /// is the same as matching the name.
        /// </summary>
        private static class CommandNames
        {
            public const string OpenRecord = "OpenRecord";
            public const string NewFromSelected = "NewFromSelected";
            public const string Delete = "Delete";
            public const string ExportWord = "ExportWord";
            public const string DarwinCoreReadiness = "DarwinCoreReadiness";
            public const string DarwinCoreExport = "DarwinCoreExport";
            public const string DarwinCoreArchive = "DarwinCoreArchive";
            public const string InstitutionalDarwinCorePublishing = "InstitutionalDarwinCorePublishing";
            public const string PrintLabels = "PrintLabels";
            public const string SendMobile = "SendMobile";
            public const string OpenJson = "OpenJson";
            public const string Reveal = "Reveal";
            public const string CopyPath = "CopyPath";
            public const string Compare = "Compare";
            public const string Catalogue = "Catalogue";
            public const string RecordBackup = "RecordBackup";
            public const string RecordRestore = "RecordRestore";
        }

        /// <summary>
        /// Two 32-bit unsigned fields in this order, the shape of the Win32 LASTINPUTINFO
        /// structure.
        /// </summary>
        private struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// Cached delegates shared by the LINQ queries of the main window, so each query passes
        /// one instance rather than allocating a lambda per call.
        /// </summary>
        private sealed class DelegateCache2
        {
            /// <summary>
            /// A single shared instance; its methods read no instance state, so one object serves
            /// every query.
            /// </summary>
            public static readonly DelegateCache2 Instance = new DelegateCache2();

            internal bool HasText3(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasText4(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasText12(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasText13(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasText14(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasText15(string value) => !string.IsNullOrWhiteSpace(value);
            /// <summary>
            /// Trim has no null guard here, so a null value throws a NullReferenceException; only
            /// the HasText predicates screen out null and whitespace-only strings.
            /// </summary>
            internal string TrimText3(string value) => value.Trim();
            internal string TrimText4(string value) => value.Trim();
            internal string TrimText5(string value) => value.Trim();
            internal string TrimText11(string value) => value.Trim();
            internal string TrimText12(string value) => value.Trim();
            internal string Identity5(string value) => value;
            internal string Identity6(string value) => value;
            internal string Identity10(string value) => value;
            internal string Identity11(string value) => value;
            internal string ToBulletText2(string value) => "• " + value;
            internal string GetRecoverySourcePath(CalteMex.Backup.RecordRecoveryAction action) => action.SourcePath;
            /// <summary>
            /// Groups produced by GroupBy are never empty, so First does not throw for them.
            /// </summary>
            internal CalteMex.Backup.RecordRecoveryAction GetFirstRecoveryAction(IGrouping<string, CalteMex.Backup.RecordRecoveryAction> group) => group.First();
            /// <summary>
            /// A missing PbdbGeneration object counts as disabled because the null-conditional
            /// result is compared with true.
            /// </summary>
            internal bool IsPbdbGenerationEnabled(CalteMex.Collections.Setup.SiteSetupDefinition site) => site.PbdbGeneration?.IsEnabled == true;
            internal bool IsPbdbGenerationEnabled2(CalteMex.Collections.Setup.SiteSetupDefinition site) => site.PbdbGeneration?.IsEnabled == true;
        }

        /// <summary>
        /// The transfer method below compares the mode setting as a string and does not use this
        /// enum.
        /// </summary>
        private enum FossilMobileTransferMode
        {
            WebService,
            Ftp
        }

        /// <summary>
        /// Specimen sorts take values 0 to 4 and site sorts take 5 to 9. The Desc members order by
        /// last-modified time with the newest first.
        /// </summary>
        private enum SortMode
        {
            SpecimenInventoryAsc = 0,
            SpecimenTaxonAsc = 1,
            SpecimenFileNameAsc = 2,
            SpecimenLastModifiedDesc = 3,
            SpecimenLastModifiedAsc = 4,
            SiteNameAsc = 5,
            SiteStratigraphyAsc = 6,
            SiteFileNameAsc = 7,
            SiteLastModifiedDesc = 8,
            SiteLastModifiedAsc = 9
        }

        private enum NodeLevel
        {
            Main = 0,
            Sub = 1,
            Branch = 2
        }

        private enum ExportMode
        {
            SectionBased = 0,
            PlaceholderBased = 1
        }

        private enum EntryKind
        {
            OpenDoc = 0,
            FileOnDisk = 1
        }

        /// <summary>
        /// Runs on the UI thread. Each await resumes on the form's thread, so status and cursor
        /// updates between items stay there, and items are processed one after another.
        /// </summary>
        private async Task SendSelectedToFossilsMobileAsync()
        {
            // Returns silently when the feature is unavailable; nothing has been changed yet.
            if (!RequireFeature(CalteMexFeature.FossilsMobileTransfer))
            {
                return;
            }

            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(this, "Sending to Fossils Mobile is available only in Specimens mode.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty selection ends the command without any message.
            var selectedJsonPaths = GetSelectedFilePaths();
            if (selectedJsonPaths.Count == 0)
            {
                return;
            }

            // A missing folder setting, or even one record outside the folder, aborts the whole
            // send, so a partly valid selection sends nothing.
            var activeFossilsFolder = CollectionDataPathProvider.FossilsFolder;
            if (string.IsNullOrWhiteSpace(activeFossilsFolder) ||
                selectedJsonPaths.Any(jsonPath => !IsPathWithinRoot(jsonPath, activeFossilsFolder)))
            {
                MessageBox.Show(this, "The selected records are not all inside the active collection's Fossils folder.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var sectionForm = new FossilMobileSectionSelectionForm(FossilMobileExportSectionOptions.All());
            if (sectionForm.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Captured once here; the same section set is then applied to every record copied
            // below.
            var selectedSections = sectionForm.SelectedSections.Clone();

            // Declared ahead of the try so the later steps can read them. In web service mode the
            // FTP values keep their defaults: port 21, with binary and passive both on.
            string mode;
            bool isFtpTransfer;
            bool overwriteExisting;
            TimeSpan transferTimeout;
            string? endpointUrl = null;
            string? ftpHost = null;
            int ftpPort = 21;
            string? ftpUser = null;
            string? ftpPassword = null;
            string? remoteJsonFolder = null;
            string? remoteImageFolder = null;
            bool ftpUseBinary = true;
            bool ftpUsePassive = true;
            string transferDescription;
            string transferWarning;

            // Any exception thrown while reading these settings is shown as a warning and ends the
            // command before the preview opens.
            try
            {
                mode = GetTransferMode();
                // Only a mode text equal to "Ftp", ignoring case, selects FTP. Every other value,
                // including empty or null, falls back to the web service.
                isFtpTransfer = string.Equals(mode, "Ftp", StringComparison.OrdinalIgnoreCase);
                overwriteExisting = GetOverwriteExistingDefault();
                transferTimeout = GetTransferTimeout();

                if (isFtpTransfer)
                {
                    ftpHost = GetFtpHost();
                    ftpPort = GetFtpPort();
                    ftpUser = GetFtpUserName();
                    ftpPassword = GetFtpPassword();
                    remoteJsonFolder = GetFtpJsonFolder();
                    remoteImageFolder = GetFtpImageFolder();
                    ftpUseBinary = GetFtpUseBinary();
                    ftpUsePassive = GetFtpUsePassive();

                    transferDescription =
                        "Overwrite remote files if they already exist";

                    // The warning tells the user that unchecked rows are deleted in FTP mode,
                    // which the delete loop below carries out.
                    transferWarning =
                        $"Transfer mode: FTP{Environment.NewLine}" +
                        $"Server: {ftpHost}:{ftpPort}{Environment.NewLine}" +
                        $"JSON folder: {remoteJsonFolder}{Environment.NewLine}" +
                        $"Image folder: {remoteImageFolder}{Environment.NewLine}" +
                        $"Checked rows will be uploaded. Unchecked rows will be deleted from FTP.";
                }
                else
                {
                    endpointUrl = GetBaseUrl();

                    transferDescription =
                        "Replace the fossil if it already exists on the mobile site";

                    transferWarning =
                        $"Transfer mode: Web service{Environment.NewLine}" +
                        $"URL: {endpointUrl}{Environment.NewLine}" +
                        $"Unchecked rows will be ignored.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // This method owns the preview items and disposes them in the outer finally, whichever
            // path it returns by.
            var previewItems = BuildPreviewItems(selectedJsonPaths);
            string? previewExportRoot = null;

            try
            {
                using var previewForm = new FossilMobileBatchPreviewForm(
                    previewItems,
                    transferWarning,
                    overwriteExisting,
                    transferDescription,
                    isFtpTransfer);

                if (previewForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The preview dialog sets IsSelected on each item. Unchecked items become FTP
                // deletions and checked items become uploads.
                var deleteItems = previewItems
                    .Where(i => !i.IsSelected)
                    .ToList();

                var selectedItems = previewItems
                    .Where(i => i.IsSelected)
                    .ToList();

                // Web service mode has nothing to do without checked rows. FTP mode may still run
                // with deletions only, so FTP refuses only a run that has neither uploads nor
                // deletions.
                if (!isFtpTransfer && selectedItems.Count == 0)
                {
                    MessageBox.Show(this, "No fossil is selected for upload.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (isFtpTransfer && selectedItems.Count == 0 && deleteItems.Count == 0)
                {
                    MessageBox.Show(this, "There is no action to run.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The folder is named after the current local time down to milliseconds, which
                // keeps separate runs apart. For example, a run at 14:05:09.123 gets a name ending
                // in _140509_123.
                previewExportRoot = Path.Combine(
                    Path.GetTempPath(),
                    "CalteMex",
                    "FossilsMobileTransfer",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));

                Directory.CreateDirectory(previewExportRoot);

                // The wait cursor is reset in the inner finally, so it is restored even if
                // something in the loops throws.
                UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;

                int successCount = 0;
                int deleteSuccessCount = 0;
                var errors = new List<string>();

                try
                {
                    if (!isFtpTransfer)
                    {
                        // Web service credentials are read only after the user confirms. A throw
                        // here is not caught by the per-item handler; it leaves the method after
                        // the cursor reset and the outer cleanup.
                        string apiKey = GetApiKey();
                        string? endpointUsername = GetUserName();
                        string? endpointPassword = GetPassword();
                        string importUrl = GetImportUrl();

                        using var webServiceHandler = new HttpClientHandler();

                        // Credentials are attached only when a user name is set, and a null
                        // password becomes empty. PreAuthenticate lets the handler send them on
                        // later requests without waiting for each challenge.
                        if (!string.IsNullOrWhiteSpace(endpointUsername))
                        {
                            webServiceHandler.PreAuthenticate = true;
                            webServiceHandler.UseDefaultCredentials = false;
                            webServiceHandler.Credentials = new System.Net.NetworkCredential(endpointUsername, endpointPassword ?? string.Empty);
                        }

                        // The timeout from the settings applies to each request made through this
                        // client.
                        using var webServiceHttpClient = new HttpClient(webServiceHandler)
                        {
                            Timeout = transferTimeout
                        };

                        var webServiceUploadClient = new FossilWebPlatformImportClient(
                            webServiceHttpClient,
                            importUrl,
                            apiKey,
                            endpointUsername,
                            endpointPassword);

                        // A failing item is recorded and the loop moves on, so one bad record does
                        // not stop the rest.
                        foreach (var item in selectedItems)
                        {
                            SetStatus("Uploading to Fossils Mobile by web service: " + item.InventoryOrName);
                            // The normalised image path is written back onto the item before the
                            // upload reads it.
                            item.ImagePath = NormalizeJpegExtension(item.ImagePath);

                            try
                            {
                                // Only the filtered copy in the temp folder is uploaded; the
                                // original JSON file itself is not sent.
                                string upgradedJsonPath = CopyFilteredTransferFile(item.JsonPath, selectedSections, previewExportRoot);
                                var result = await webServiceUploadClient.ImportFossilAsync(upgradedJsonPath, item.ImagePath, previewForm.OverwriteExisting);

                                if (result.Success)
                                {
                                    successCount++;
                                }
                                else
                                {
                                    // A service failure keeps the raw response, and a caught
                                    // exception keeps its full text with stack trace, both for the
                                    // error dialog.
                                    errors.Add(item.InventoryOrName + ": " + result.Message + Environment.NewLine + result.RawResponse);
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add(item.InventoryOrName + ": " + ex.Message + Environment.NewLine + ex);
                            }
                        }
                    }
                    else
                    {
                        // The null-forgiving operators rest on the fact that this branch runs only
                        // when isFtpTransfer is true, the same condition under which the settings
                        // block assigned these variables.
                        var ftpUploadClient = new FossilMobileFtpUploadClient(
                            ftpHost!,
                            ftpPort,
                            ftpUser!,
                            ftpPassword ?? string.Empty,
                            remoteJsonFolder!,
                            remoteImageFolder!,
                            ftpUseBinary,
                            ftpUsePassive,
                            transferTimeout);

                        foreach (var item in selectedItems)
                        {
                            SetStatus("Uploading to Fossils Mobile by FTP: " + item.InventoryOrName);
                            item.ImagePath = NormalizeJpegExtension(item.ImagePath);

                            try
                            {
                                string upgradedJsonPath =
                                    CopyFilteredTransferFile(item.JsonPath, selectedSections, previewExportRoot);
                                var result = await ftpUploadClient.ImportFossilAsync(
                                    upgradedJsonPath,
                                    item.ImagePath,
                                    previewForm.OverwriteExisting);

                                if (result.Success)
                                {
                                    successCount++;
                                }
                                else
                                {
                                    // FTP errors carry only the message, tagged "(upload)" or
                                    // "(delete)", so both phases can be told apart in one list.
                                    errors.Add(item.InventoryOrName + " (upload): " + result.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add(item.InventoryOrName + " (upload): " + ex.Message);
                            }
                        }

                        // Deletions run after all uploads. They are given the original JSON path
                        // rather than a filtered copy.
                        foreach (var item in deleteItems)
                        {
                            SetStatus("Deleting from Fossils Mobile FTP: " + item.InventoryOrName);
                            item.ImagePath = NormalizeJpegExtension(item.ImagePath);

                            try
                            {
                                var result = await ftpUploadClient.DeleteRemoteFossilAsync(item.JsonPath, item.ImagePath);

                                if (result.Success)
                                {
                                    deleteSuccessCount++;
                                }
                                else
                                {
                                    errors.Add(item.InventoryOrName + " (delete): " + result.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add(item.InventoryOrName + " (delete): " + ex.Message);
                            }
                        }
                    }
                }
                finally
                {
                    UseWaitCursor = false;
                    Cursor.Current = Cursors.Default;
                }

                // The summary uses the counters gathered above. For example, an FTP run with 3
                // uploads, 1 delete and no errors reports "Uploads OK: 3", "Deletes OK: 1" and
                // "Errors: 0".
                string message = isFtpTransfer
                    ? $"Transfer completed.{Environment.NewLine}{Environment.NewLine}Uploads OK: {successCount}{Environment.NewLine}Deletes OK: {deleteSuccessCount}{Environment.NewLine}Errors: {errors.Count}"
                    : $"Transfer completed.{Environment.NewLine}{Environment.NewLine}Uploads OK: {successCount}{Environment.NewLine}Errors: {errors.Count}";

                SetStatus(errors.Count == 0
                    ? (isFtpTransfer
                        ? $"Fossils Mobile FTP OK: {successCount} upload(s), {deleteSuccessCount} delete(s)"
                        : $"Fossils Mobile web service OK: {successCount} upload(s)")
                    : (isFtpTransfer
                        ? $"Fossils Mobile FTP: {successCount} upload(s), {deleteSuccessCount} delete(s), {errors.Count} error(s)"
                        : $"Fossils Mobile web service: {successCount} upload(s), {errors.Count} error(s)"));

                // If there is any error, a warning shows the summary followed by one line per
                // error. Only a run with no errors opens the completion form.
                if (errors.Count > 0)
                {
                    MessageBox.Show(
                        this,
                        message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, errors),
                        "Fossils Mobile",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    using var completeForm = new FossilMobileTransferCompleteForm(
                        "http://mobile-site.example/",
                        message,
                        FindPromoImagePath());

                    completeForm.ShowDialog(this);
                }
            }
            finally
            {
                // Runs on every exit after the settings step, including cancel and exceptions.
                // previewExportRoot is still null when the run ended before the temp folder was
                // created, and that null is what gets passed on.
                foreach (var item in previewItems)
                {
                    item.Dispose();
                }

                DeleteDirectorySafely(previewExportRoot);
            }
        }
    }
}

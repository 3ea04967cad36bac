/*
 * Provides Darwin Core features for specimen records: a readiness check, a CSV export and a zipped
 * Darwin Core Archive export, plus a helper that turns Word placeholder export results into
 * validation messages. Both exports follow the same path: stop unless the specimen collection kind
 * is active, gather the selected paths and the repository's JSON files, let an options dialog pick
 * a scope, evaluate readiness for each path through EvaluateReadiness, optionally preview, confirm
 * when records are blocked or warned, ask for a target file, then pass the results to an exporter
 * and report its summary. They read _currentKind, _specimensRepositoryRoot and _collectionContext,
 * and report progress through SetStatus.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Adds up to three messages for one file, one for each non-empty problem list, and adds
        /// nothing when all three lists are empty. Missing JSON paths and images are sorted and
        /// joined with commas. Invalid image placeholders keep their reported order and are joined
        /// with " | ".
        /// </summary>
        private static void AddValidationMessages(
         string filePath,
         CalteMex.WordExport.PlaceholderExportResult result,
         ICollection<string> issues)
        {
            // Only the file name prefixes each message, so two files with the same name in
            // different folders produce the same prefix.
            string shortFile = Path.GetFileName(filePath);

            if (result.MissingJsonPaths.Count > 0)
                issues.Add($"{shortFile}: missing JSON value(s): " + string.Join(", ", result.MissingJsonPaths.OrderBy(s => s)));

            if (result.MissingImages.Count > 0)
                issues.Add($"{shortFile}: missing image(s): " + string.Join(", ", result.MissingImages.OrderBy(s => s)));

            if (result.InvalidImagePlaceholders.Count > 0)
                issues.Add($"{shortFile}: IMAGE placeholder(s) must be alone in their paragraph: " + string.Join(" | ", result.InvalidImagePlaceholders));
        }
        /// <summary>
        /// Shows the readiness results for the selected specimens without exporting anything.
        /// </summary>
        private void RunDarwinCoreReadinessCheck()
        {
            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(this,
                    "Darwin Core readiness is available for specimen records.",
                    "Darwin Core Readiness",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var selected = GetSelectedFilePaths();
            // An empty selection stops here, before the field sessions store is loaded or any
            // record is read.
            if (selected.Count == 0)
            {
                MessageBox.Show(this,
                    "Select one or more specimens first.",
                    "Darwin Core Readiness",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var results = EvaluateReadiness(selected);
            using var dlg = new CalteMex.DarwinCore.DarwinCoreReadinessForm(results);
            dlg.ShowDialog(this);
            // The count is the number of selected paths, because EvaluateReadiness returns exactly
            // one result per path, failures included.
            SetStatus($"Darwin Core readiness reviewed for {results.Count:N0} specimen(s).");
        }


        /// <summary>
        /// Returns one result per input path, in input order. A file that cannot be loaded or
        /// evaluated becomes a LoadFailure result instead of an exception, so callers can count
        /// blocked records and still export the rest.
        /// </summary>
        private List<CalteMex.DarwinCore.DarwinCoreReadinessResult> EvaluateReadiness(IReadOnlyList<string> filePaths)
        {
            FieldSessions.FieldCollectingSessionsFile? sessionsFile = null;
            // The sessions store is loaded once per call and shared by all records. If loading
            // fails, every record is evaluated with a null session instead of the whole run
            // stopping.
            try { sessionsFile = FieldSessions.FieldCollectingSessionsStore.Load(null); }
            catch (Exception) { sessionsFile = null; }

            // Read once, so every record in this run is evaluated against the same collection.
            var activeCollection = _collectionContext.ActiveCollection;
            var results = new List<CalteMex.DarwinCore.DarwinCoreReadinessResult>(filePaths.Count);

            foreach (string filePath in filePaths)
            {
                try
                {
                    var record = MuseumJsonLoader.LoadFromFile(filePath);
                    // A loader that returns null yields a failure result without an exception.
                    if (record is null)
                    {
                        results.Add(CalteMex.DarwinCore.DarwinCoreReadinessResult.LoadFailure(filePath, null));
                        continue;
                    }

                    FieldSessions.FieldCollectingSessionDefinition? session = null;
                    var sessionId = record.FieldCollectingSession?.SessionId;
                    // The session is matched by id, ignoring case, and the first match wins. A
                    // blank id or a missing store leaves the session null.
                    if (!string.IsNullOrWhiteSpace(sessionId) && sessionsFile is not null)
                        session = sessionsFile.Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase));

                    results.Add(CalteMex.DarwinCore.DarwinCoreReadinessService.Evaluate(record, activeCollection, session, filePath));
                }
                catch (Exception ex)
                {
                    // This also catches exceptions thrown by Evaluate, so one bad record never
                    // aborts the loop.
                    results.Add(CalteMex.DarwinCore.DarwinCoreReadinessResult.LoadFailure(filePath, ex));
                }
            }

            return results;
        }

        /// <summary>
        /// Exports ready specimen records to a CSV file chosen by the user.
        /// </summary>
        private void ExportDarwinCore()
        {
            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(this,
                    "Darwin Core export is available for specimen records.",
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var selected = GetSelectedFilePaths();
            // Lists only top-level *.json files as full paths, with case-insensitive duplicates
            // removed. A blank or missing repository root gives an empty list, which stops the
            // export below.
            var allRecords = !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot)
                ? Directory.EnumerateFiles(_specimensRepositoryRoot, "*.json", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new List<string>();

            // This check uses the whole repository, so an export stops here even when specimens
            // are selected.
            if (allRecords.Count == 0)
            {
                MessageBox.Show(this,
                    "There are no specimen records available to export.",
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using var optionsDialog = new CalteMex.DarwinCore.DarwinCoreExportOptionsForm(selected.Count, allRecords.Count);
            if (optionsDialog.ShowDialog(this) != DialogResult.OK)
                return;

            var options = optionsDialog.Options;
            // Maps the chosen scope to paths. For example, with three specimens selected,
            // CurrentSpecimen keeps only the first path and SelectedSpecimens keeps all three. An
            // unrecognised scope gives an empty list, which the next check rejects.
            var scopedFilePaths = options.Scope switch
            {
                CalteMex.DarwinCore.DarwinCoreExportScope.CurrentSpecimen => selected.Take(1).ToList(),
                CalteMex.DarwinCore.DarwinCoreExportScope.SelectedSpecimens => selected.ToList(),
                CalteMex.DarwinCore.DarwinCoreExportScope.EntireCollection => allRecords,
                _ => new List<string>()
            };

            // For example, SelectedSpecimens with nothing selected ends up here.
            if (scopedFilePaths.Count == 0)
            {
                MessageBox.Show(this,
                    "The selected Darwin Core export scope contains no specimen records.",
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            SetStatus($"Evaluating {scopedFilePaths.Count:N0} specimen(s) for Darwin Core export...");
            // These results are shown in the preview and then passed unchanged to the exporter
            // below.
            var results = EvaluateReadiness(scopedFilePaths);

            if (options.ShowReadinessPreview)
            {
                using var readinessDialog = new CalteMex.DarwinCore.DarwinCoreReadinessForm(results);
                readinessDialog.ShowDialog(this);
            }

            // For example, 10 results with 7 ready give 3 blocked. WarningCount values of 2, 0 and
            // 1 sum to 3 warnings; the sum covers every result with a positive count, not only
            // ready ones.
            int ready = results.Count(r => r.IsReady);
            int blocked = results.Count - ready;
            int warnings = results.Where(r => r.WarningCount > 0).Sum(r => r.WarningCount);

            // With nothing ready, the export stops before the save dialog opens.
            if (ready == 0)
            {
                MessageBox.Show(this,
                    "No records can be exported because every selected specimen has at least one blocking Darwin Core readiness error. Review the readiness results and correct the records first.",
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                SetStatus("Darwin Core export stopped: no ready records.");
                return;
            }

            // The confirmation appears only when something is blocked or warned; a fully clean run
            // goes straight to the save dialog. Yes is the default button.
            if (blocked > 0 || warnings > 0)
            {
                string message =
                    $"Ready to export: {ready:N0}\n" +
                    $"Blocked and skipped: {blocked:N0}\n" +
                    $"Warnings on exportable records: {warnings:N0}\n\n" +
                    "Only records without blocking readiness errors will be written. Continue?";
                var continueChoice = MessageBox.Show(this,
                    message,
                    "Darwin Core Export",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (continueChoice != DialogResult.Yes)
                {
                    SetStatus("Darwin Core export cancelled.");
                    return;
                }
            }

            // Falls back to "CalteMex" when there is no active collection or when sanitising
            // leaves a blank name.
            string baseName = SanitizeFileName(_collectionContext.ActiveCollection?.Name ?? "CalteMex");
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "CalteMex";
            // Prefers the collection's documents folder. A null Paths, a null folder or a folder
            // that no longer exists falls back to My Documents.
            string initialDirectory = _collectionContext.Paths?.DocumentsFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!Directory.Exists(initialDirectory))
                initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The suggested name is the base name, "_DarwinCore_" and the current local date in
            // yyyy-MM-dd format, with a .csv extension.
            using var saveDialog = new SaveFileDialog
            {
                Title = "Export Darwin Core CSV",
                Filter = "Darwin Core CSV (*.csv)|*.csv|CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = "csv",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = initialDirectory,
                FileName = $"{baseName}_DarwinCore_{DateTime.Now:yyyy-MM-dd}.csv"
            };

            if (saveDialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatus("Darwin Core export cancelled.");
                return;
            }

            try
            {
                // Any exception from the exporter is caught below and its message is shown to the
                // user.
                var summary = CalteMex.DarwinCore.DarwinCoreCsvExporter.Export(results, saveDialog.FileName, options);

                var finalMessage = new StringBuilder();
                finalMessage.AppendLine("Darwin Core export completed.");
                finalMessage.AppendLine();
                finalMessage.AppendLine($"Exported: {summary.ExportedCount:N0}");
                finalMessage.AppendLine($"Blocked / skipped: {summary.BlockedCount:N0}");
                finalMessage.AppendLine($"Exported with warnings: {summary.ExportedWithWarningsCount:N0}");
                finalMessage.AppendLine($"Sensitive localities protected: {summary.SensitiveLocalityProtectedCount:N0}");
                finalMessage.AppendLine($"CSV columns: {summary.ColumnCount:N0}");
                finalMessage.AppendLine();
                finalMessage.AppendLine(summary.CsvPath);
                // A report path is listed only when the exporter returned a non-blank one.
                if (!string.IsNullOrWhiteSpace(summary.ReportPath))
                {
                    finalMessage.AppendLine();
                    finalMessage.AppendLine("Validation report:");
                    finalMessage.AppendLine(summary.ReportPath);
                }

                MessageBox.Show(this,
                    finalMessage.ToString(),
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                SetStatus($"Darwin Core export completed: {summary.ExportedCount:N0} record(s).");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "The Darwin Core export could not be created.\n\n" + ex.Message,
                    "Darwin Core Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SetStatus("Darwin Core export failed.");
            }
        }

        /// <summary>
        /// Follows the CSV export step by step. The differences are that the options dialog
        /// receives the active collection, a missing licence needs its own confirmation, the target
        /// is a .zip file and the exporter also receives the collection.
        /// </summary>
        private void ExportDarwinCoreArchive()
        {
            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(this,
                    "Darwin Core Archive export is available for specimen records.",
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var selected = GetSelectedFilePaths();
            var allRecords = !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot)
                ? Directory.EnumerateFiles(_specimensRepositoryRoot, "*.json", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new List<string>();

            if (allRecords.Count == 0)
            {
                MessageBox.Show(this,
                    "There are no specimen records available to archive.",
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Captured once and used for the options dialog, the base name and the exporter, so
            // all three see the same collection.
            var activeCollection = _collectionContext.ActiveCollection;
            using var optionsDialog = new CalteMex.DarwinCore.DarwinCoreArchiveExportOptionsForm(selected.Count, allRecords.Count, activeCollection);
            if (optionsDialog.ShowDialog(this) != DialogResult.OK)
                return;

            var options = optionsDialog.Options;
            // Same scope mapping as the CSV export: CurrentSpecimen keeps the first selected path,
            // and an unknown scope gives an empty list.
            var scopedFilePaths = options.Scope switch
            {
                CalteMex.DarwinCore.DarwinCoreExportScope.CurrentSpecimen => selected.Take(1).ToList(),
                CalteMex.DarwinCore.DarwinCoreExportScope.SelectedSpecimens => selected.ToList(),
                CalteMex.DarwinCore.DarwinCoreExportScope.EntireCollection => allRecords,
                _ => new List<string>()
            };

            if (scopedFilePaths.Count == 0)
            {
                MessageBox.Show(this,
                    "The selected Darwin Core Archive scope contains no specimen records.",
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            SetStatus($"Evaluating {scopedFilePaths.Count:N0} specimen(s) for Darwin Core Archive export...");
            var results = EvaluateReadiness(scopedFilePaths);

            if (options.ShowReadinessPreview)
            {
                using var readinessDialog = new CalteMex.DarwinCore.DarwinCoreReadinessForm(results);
                readinessDialog.ShowDialog(this);
            }

            // Blocked is total minus ready; warnings are summed over every result with a positive
            // count.
            int ready = results.Count(r => r.IsReady);
            int blocked = results.Count - ready;
            int warnings = results.Where(r => r.WarningCount > 0).Sum(r => r.WarningCount);

            if (ready == 0)
            {
                MessageBox.Show(this,
                    "No records can be archived because every selected specimen has at least one blocking Darwin Core readiness error. Review the readiness results and correct the records first.",
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                SetStatus("Darwin Core Archive export stopped: no ready records.");
                return;
            }

            // Same confirmation as the CSV export, with Yes as the default button.
            if (blocked > 0 || warnings > 0)
            {
                string message =
                    $"Ready to archive: {ready:N0}\n" +
                    $"Blocked and skipped: {blocked:N0}\n" +
                    $"Warnings on archive-ready records: {warnings:N0}\n\n" +
                    "Only records without blocking readiness errors will be written. Continue?";
                var continueChoice = MessageBox.Show(this,
                    message,
                    "Darwin Core Archive",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (continueChoice != DialogResult.Yes)
                {
                    SetStatus("Darwin Core Archive export cancelled.");
                    return;
                }
            }

            // Here the second button (No) is the default, so pressing Enter cancels an archive
            // without a licence.
            if (options.License == CalteMex.DarwinCore.DarwinCoreArchiveLicense.None)
            {
                // A no-licence publication is acceptable for internal work, but risky for public data.
                var noLicense = MessageBox.Show(this,
                    "No dataset licence was selected. The archive is suitable for private/internal exchange, but an explicit licence should be selected before public GBIF/IPT publication.\n\nCreate the archive without a licence?",
                    "Darwin Core Archive — Dataset licence",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (noLicense != DialogResult.Yes)
                {
                    SetStatus("Darwin Core Archive export cancelled.");
                    return;
                }
            }

            // Falls back to "CalteMex" when there is no active collection or when sanitising
            // leaves a blank name.
            string baseName = SanitizeFileName(activeCollection?.Name ?? "CalteMex");
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "CalteMex";
            string initialDirectory = _collectionContext.Paths?.DocumentsFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!Directory.Exists(initialDirectory))
                initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The suggested name is the base name, "_DarwinCoreArchive_" and the local date, with
            // a .zip extension.
            using var saveDialog = new SaveFileDialog
            {
                Title = "Export Darwin Core Archive (DwC-A)",
                Filter = "Darwin Core Archive (*.zip)|*.zip|ZIP archive (*.zip)|*.zip|All files (*.*)|*.*",
                DefaultExt = "zip",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = initialDirectory,
                FileName = $"{baseName}_DarwinCoreArchive_{DateTime.Now:yyyy-MM-dd}.zip"
            };

            if (saveDialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatus("Darwin Core Archive export cancelled.");
                return;
            }

            try
            {
                // Any exception from the archive exporter is caught below and its message is shown
                // to the user.
                var summary = CalteMex.DarwinCore.DarwinCoreArchiveExporter.Export(results, activeCollection, saveDialog.FileName, options);
                var finalMessage = new StringBuilder();
                finalMessage.AppendLine("Darwin Core Archive created.");
                finalMessage.AppendLine();
                finalMessage.AppendLine($"Dataset: {summary.DatasetTitle}");
                finalMessage.AppendLine($"Exported: {summary.ExportedCount:N0}");
                finalMessage.AppendLine($"Blocked / skipped: {summary.BlockedCount:N0}");
                finalMessage.AppendLine($"Exported with warnings: {summary.ExportedWithWarningsCount:N0}");
                finalMessage.AppendLine($"Sensitive localities protected: {summary.SensitiveLocalityProtectedCount:N0}");
                finalMessage.AppendLine($"occurrence.txt columns: {summary.ColumnCount:N0}");
                finalMessage.AppendLine($"Licence: {summary.LicenseName}");
                finalMessage.AppendLine();
                // The report line is added only when the summary says the report was included in
                // the archive.
                finalMessage.AppendLine("Archive contains occurrence.txt, meta.xml and eml.xml" + (summary.IncludesReport ? ", plus the CalteMex export report." : "."));
                finalMessage.AppendLine();
                finalMessage.AppendLine(summary.ArchivePath);

                MessageBox.Show(this,
                    finalMessage.ToString(),
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                SetStatus($"Darwin Core Archive completed: {summary.ExportedCount:N0} record(s).");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "The Darwin Core Archive could not be created.\n\n" + ex.Message,
                    "Darwin Core Archive",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SetStatus("Darwin Core Archive export failed.");
            }
        }
    }
}

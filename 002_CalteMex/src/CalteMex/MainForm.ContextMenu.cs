/*
 * Runs three parts of the main form's record-list workflow: publishing specimen records as an
 * institutional Darwin Core Data Package, exporting selected records to Word documents, and
 * building the right-click context menu that starts these and other record commands. Publishing
 * takes its records from the current selection or from the top-level JSON files of the specimens
 * repository. It then asks for options, evaluates readiness, confirms skipped records and a
 * missing licence, and hands the full readiness results to the package exporter. Word export
 * offers a template picker, sends the two special picker choices to separate handlers, and fills
 * one .docx per selected JSON file into a new timestamped folder. Each file's failure is reported
 * without stopping the rest. The context menu stores most of its items in form fields and runs
 * ReloadIndexes each time it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Collections;
using CalteMex.DarwinCore;
using CalteMex.WordExport;

using System.Windows.Forms;

namespace CalteMex
{
    public partial class MainForm : Form
    {


/// <summary>
/// Each step that can end the flow returns early: wrong collection kind, empty repository,
/// cancelled options dialog, empty scope, no ready records, declined confirmation, or a cancelled
/// folder choice. Only the final export call is wrapped in try/catch.
/// </summary>
private void PublishInstitutionalDarwinCore()
{
    // Publishing is limited to specimen collections. Any other kind gets an information box and
    // returns before any file is read.
    if (_currentKind != CollectionKind.Specimens)
    {
        MessageBox.Show(
            this,
            "Institutional Darwin Core publishing is available for specimen records.",
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return;
    }

    // The selection feeds the CurrentSpecimen and SelectedSpecimens scopes. It also supplies the
    // selected count that the options dialog displays.
    List<string> selected = GetSelectedFilePaths();

    // The "all" list holds only *.json files directly in the repository root, not subfolders, as
    // full paths deduplicated case-insensitively. A blank or missing root gives an empty list.
    List<string> all = !string.IsNullOrWhiteSpace(_specimensRepositoryRoot)
                       && Directory.Exists(_specimensRepositoryRoot)
        ? Directory.EnumerateFiles(
                _specimensRepositoryRoot,
                "*.json",
                SearchOption.TopDirectoryOnly)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
        : new List<string>();

    // An empty repository stops the flow before the options dialog, even when the user has
    // something selected.
    if (all.Count == 0)
    {
        MessageBox.Show(
            this,
            "There are no specimen records available to publish.",
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return;
    }

    CollectionDefinition? collection =
        _collectionContext.ActiveCollection;

    DarwinCoreDataPackageOptions? options;

    // The dialog receives both counts and the active collection, which may be null.
    using (var dialog = new DarwinCoreDataPackageExportOptionsForm(
               selected.Count,
               all.Count,
               collection))
    {
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Options are read after the user confirms with OK. The dialog is disposed when the using
        // block ends, so its Options value is copied out here.
        options = dialog.Options;
    }

    // Each scope maps to a list of paths. For example, with three selected files, CurrentSpecimen
    // keeps only the first path and SelectedSpecimens keeps all three. An unrecognised scope gives
    // an empty list, which the check below catches.
    List<string> sourcePaths = options.Scope switch
    {
        DarwinCoreExportScope.CurrentSpecimen =>
            selected.Take(1).ToList(),

        DarwinCoreExportScope.SelectedSpecimens =>
            selected.ToList(),

        DarwinCoreExportScope.EntireCollection =>
            all,

        _ =>
            new List<string>()
    };

    // This check is reached when a selection-based scope is chosen with nothing selected.
    // EntireCollection cannot be empty here because the "all" list was already checked.
    if (sourcePaths.Count == 0)
    {
        MessageBox.Show(
            this,
            "The selected publishing scope contains no specimen records.",
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return;
    }

    SetStatus(
        $"Evaluating {sourcePaths.Count:N0} specimen(s) for institutional Darwin Core publishing...");

    // Readiness covers every source path, and the full result list, blocked records included, goes
    // to the exporter. The exporter writes only ready (IsReady) records and reports the rest as blocked.
    List<DarwinCoreReadinessResult> readinessResults =
        EvaluateReadiness(sourcePaths);

    // The preview only displays the results. Closing it does not cancel the publishing flow.
    if (options.ShowReadinessPreview)
    {
        using (var readinessForm = new DarwinCoreReadinessForm(readinessResults))
        {
            readinessForm.ShowDialog(this);
        }
    }

    // Warnings are summed only over ready records. For example, with 10 results of which 7 are
    // ready and carry 2, 0 and 1 warnings among them, this gives ready = 7, blocked = 3 and
    // warnings = 3.
    int ready = readinessResults.Count(result => result.IsReady);
    int blocked = readinessResults.Count - ready;
    int warnings = readinessResults
        .Where(result => result.IsReady)
        .Sum(result => result.WarningCount);

    // With no ready record there is nothing to write, so the flow stops here with a warning before
    // any folder is chosen.
    if (ready == 0)
    {
        MessageBox.Show(
            this,
            "No records can be published because every selected specimen has at least one " +
            "blocking Darwin Core readiness error. Review the readiness results and correct " +
            "the records first.",
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

        SetStatus("Institutional publishing stopped: no ready records.");
        return;
    }

    // The confirmation appears only when something will be skipped or flagged. A run with every
    // record ready and no warnings goes straight on to the licence check.
    if (blocked > 0 || warnings > 0)
    {
        string confirmationMessage =
            $"Ready to publish: {ready:N0}\n" +
            $"Blocked and skipped: {blocked:N0}\n" +
            $"Warnings on publishable records: {warnings:N0}\n\n" +
            "Only records without blocking readiness errors will be written. Continue?";

        DialogResult confirmation = MessageBox.Show(
            this,
            confirmationMessage,
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        if (confirmation != DialogResult.Yes)
        {
            SetStatus("Institutional publishing cancelled.");
            return;
        }
    }

    // The missing-licence prompt uses Button2 (No) as its default, so pressing Enter cancels
    // rather than creating an unlicensed package.
    if (options.License == DarwinCoreArchiveLicense.None)
    {
        DialogResult licenseConfirmation = MessageBox.Show(
            this,
            "No dataset licence was selected. The package is suitable for private/internal review, " +
            "but choose an explicit licence before external GBIF/IPT or other public publication.\n\n" +
            "Create the package without a licence?",
            "Institutional Publishing / DwC Data Package — Dataset licence",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (licenseConfirmation != DialogResult.Yes)
        {
            SetStatus("Institutional publishing cancelled.");
            return;
        }
    }

    // The start folder is the collection's Documents folder. It falls back to My Documents when
    // the collection has no Paths or when that folder does not exist on disk.
    string initialFolder =
        _collectionContext.Paths?.DocumentsFolder
        ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    if (!Directory.Exists(initialFolder))
    {
        initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    // Declared with using var, so the folder dialog is disposed when the method returns, after the
    // export has finished.
    using var folderDialog = new FolderBrowserDialog
    {
        Description =
            "Choose the folder where CalteMex will create the Darwin Core Data Package.",
        UseDescriptionForTitle = true,
        ShowNewFolderButton = true,
        SelectedPath = initialFolder
    };

    // A cancelled dialog and a blank selected path are both treated as cancellation.
    if (folderDialog.ShowDialog(this) != DialogResult.OK ||
        string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
    {
        SetStatus("Institutional publishing cancelled.");
        return;
    }

    // Any exception from the exporter is shown with its message, and the status bar reports
    // failure. No partial summary is shown in that case.
    try
    {
        DarwinCoreDataPackageSummary summary =
            DarwinCoreDataPackageExporter.Export(
                readinessResults,
                collection,
                folderDialog.SelectedPath,
                options);

        var message = new System.Text.StringBuilder();
        message.AppendLine("Darwin Core Data Package created.");
        message.AppendLine();
        message.AppendLine($"Dataset: {summary.DatasetTitle}");
        message.AppendLine($"Exported: {summary.ExportedCount:N0}");
        message.AppendLine($"Blocked / skipped: {summary.BlockedCount:N0}");
        message.AppendLine($"Exported with warnings: {summary.ExportedWithWarningsCount:N0}");
        message.AppendLine($"Sensitive localities protected: {summary.SensitiveLocalityProtectedCount:N0}");
        message.AppendLine($"Events: {summary.EventCount:N0}");
        message.AppendLine($"Occurrences: {summary.OccurrenceCount:N0}");
        message.AppendLine($"Materials: {summary.MaterialCount:N0}");
        message.AppendLine($"Identifications: {summary.IdentificationCount:N0}");
        message.AppendLine($"Geological contexts: {summary.GeologicalContextCount:N0}");
        message.AppendLine($"Licence: {summary.LicenseName}");
        message.AppendLine();
        message.AppendLine("Package folder:");
        message.AppendLine(summary.PackageFolder);

        // The legacy archive line is added only when the summary flags it and also carries a
        // non-blank path.
        if (summary.IncludesLegacyArchive &&
            !string.IsNullOrWhiteSpace(summary.LegacyArchivePath))
        {
            message.AppendLine();
            message.AppendLine("Legacy DwC-A companion:");
            message.AppendLine(summary.LegacyArchivePath);
        }

        // The transfer ZIP is listed whenever the summary provides a path for it, independently of
        // the legacy archive.
        if (!string.IsNullOrWhiteSpace(summary.TransferZipPath))
        {
            message.AppendLine();
            message.AppendLine("Transfer ZIP (convenience copy):");
            message.AppendLine(summary.TransferZipPath);
        }

        MessageBox.Show(
            this,
            message.ToString(),
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        SetStatus(
            $"Institutional publishing completed: {summary.ExportedCount:N0} record(s).");
    }
    catch (Exception ex)
    {
        MessageBox.Show(
            this,
            "The Darwin Core Data Package could not be created.\n\n" + ex.Message,
            "Institutional Publishing / DwC Data Package",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);

        SetStatus("Institutional publishing failed.");
    }
}

        /// <summary>
        /// Builds one Word document per selected record unless the picker chooses the rendered
        /// catalogue or composite images, which go to their own handlers. Cancelling any picker
        /// returns with a status message.
        /// </summary>
        private void ExportWordDocuments()
        {
            // Export needs a writable collection. An empty selection returns silently, with no
            // message.
            if (!RequireWritableCollection("export Word documents into the collection Documents folder")) return;
            var selectedPaths = GetSelectedFilePaths();
            if (selectedPaths.Count == 0) return;

            // The composite-images option requires a specimen collection and 2 to 64 selected
            // records. For example, 65 selected records disable it, while the transfer template
            // option below still applies.
            bool canCreateCompositeImages =
                _currentKind == CollectionKind.Specimens &&
                selectedPaths.Count is >= 2 and <= 64;

            // The transfer template option needs a specimen collection and at least two selected
            // records, with no upper limit.
            bool canDraftSpecimenTransferTemplate =
                _currentKind == CollectionKind.Specimens &&
                selectedPaths.Count >= 2;

            string templatesFolder;
            // Resolving the templates folder can throw; the message is shown as a warning and the
            // export stops.
            try { templatesFolder = GetWordTemplatesFolder(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Export Word", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only top-level .docx files are listed, ordered by file name ignoring case under the
            // current culture. A missing folder gives an empty list.
            List<string> templatePaths = Directory.Exists(templatesFolder)
                ? Directory.EnumerateFiles(templatesFolder, "*.docx", SearchOption.TopDirectoryOnly)
                    .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : new List<string>();

            // With no template file and neither generated option available, the picker would offer
            // nothing. The message tells apart a missing folder from an empty one.
            if (templatePaths.Count == 0 && !canCreateCompositeImages && !canDraftSpecimenTransferTemplate)
            {
                string msg = Directory.Exists(templatesFolder)
                    ? "Aucun gabarit .docx trouvé dans :\n" + templatesFolder
                    : "Le dossier de gabarits Word n'existe pas :\n" + templatesFolder;
                MessageBox.Show(this, msg, "Export Word", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // When a generated option is available, the picker still needs a real folder. If
            // creating the configured one fails, a WordTemplatePicker folder under the temp path
            // is used instead.
            if (!Directory.Exists(templatesFolder) && (canCreateCompositeImages || canDraftSpecimenTransferTemplate))
            {
                try
                {
                    Directory.CreateDirectory(templatesFolder);
                }
                catch
                {
                    templatesFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CalteMex", "WordTemplatePicker");
                    Directory.CreateDirectory(templatesFolder);
                }
            }

            WordTemplateSelectionKind selectedTemplateKind;
            string selectedTemplatePath;
            using (var picker = new CalteMex.WordExport.WordTemplateSelectionForm(
                       templatePaths,
                       templatesFolder,
                       canCreateCompositeImages,
                       canDraftSpecimenTransferTemplate))
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    SetStatus("Export Word annulé (gabarit non sélectionné)");
                    return;
                }

                selectedTemplateKind = picker.SelectedTemplateKind;
                // A null template path is turned into an empty string, so the blank check below
                // covers both cases.
                selectedTemplatePath = picker.SelectedTemplatePath ?? string.Empty;
            }

            // The rendered catalogue gets a copy of the selection through ImportPathsHandler and
            // runs through FeatureUiManager.Execute. Both the synchronous and asynchronous
            // callbacks are passed with the RenderedWordCatalogue feature and the View operation.
            if (selectedTemplateKind == WordTemplateSelectionKind.RenderedCatalogue)
            {
                var catalogueHandler = new ImportPathsHandler { Owner = this, paths = selectedPaths.ToList() };
                CalteMex.UI.FeatureUiManager.Execute(
                    this,
                    CalteMex.Licensing.CalteMexFeature.RenderedWordCatalogue,
                    catalogueHandler.ImportPaths,
                    catalogueHandler.ImportPathsAsync,
                    CalteMex.Licensing.EntitlementOperation.View);
                return;
            }

            // The composite-images choice goes to CreateEditableWordCatalogue with the selected
            // paths, and no template file is needed.
            if (selectedTemplateKind == WordTemplateSelectionKind.CompositeImages)
            {
                CreateEditableWordCatalogue(selectedPaths);
                return;
            }

            // Every other choice needs an actual template file path.
            if (string.IsNullOrWhiteSpace(selectedTemplatePath))
            {
                SetStatus("Export Word annulé (gabarit non sélectionné)");
                return;
            }

            // Detecting the template kind reads the chosen file and may throw on an unreadable or
            // invalid template. The user then sees an error box and the export is cancelled.
            ExportMode templateKind;
            try
            {
                templateKind = DetectTemplateKind(selectedTemplatePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Le type du gabarit Word n'a pas pu être déterminé.\n\n" + ex.Message,
                    "Export Word",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SetStatus("Export Word annulé (gabarit invalide)");
                return;
            }

            // The Custom preset and an empty section list remain the values for placeholder
            // templates. Only section-based templates open the section picker, starting from the
            // Full preset's sections.
            var preset = CalteMex.WordExport.WordExportPreset.Custom;
            IReadOnlyList<CalteMex.WordExport.ExportSection> selectedSections = Array.Empty<CalteMex.WordExport.ExportSection>();

            if (templateKind == ExportMode.SectionBased)
            {
                using var picker = new CalteMex.WordExport.WordSectionPickerForm();
                picker.SetInitialSelection(CalteMex.WordExport.WordExportPreset.Full,
                    CalteMex.WordExport.ExportSectionCatalog.GetPresetSections(CalteMex.WordExport.WordExportPreset.Full));
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    SetStatus("Export Word annulé (sections non sélectionnées)");
                    return;
                }
                preset = picker.SelectedPreset;
                selectedSections = picker.SelectedSections;
                // Confirming the picker with zero sections stops the export with an information
                // box and no status update.
                if (selectedSections.Count == 0)
                {
                    MessageBox.Show(this, "Aucune section n'a été sélectionnée.", "Export Word",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            int ok = 0;
            var errors = new List<string>();
            var warnings = new List<string>();
            var createdDocuments = new List<string>();

            // Documents are written inside the collection's Documents folder, so a collection with
            // no paths cannot export.
            var collectionPaths = _collectionContext.Paths;
            if (collectionPaths is null)
            {
                MessageBox.Show(
                    this,
                    "Select a collection before exporting documents.",
                    "Export Word",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Each run writes into its own folder under WordExports, named from local time in
            // yyyyMMdd_HHmmss form. Two runs in the same second share a folder.
            string outDir = Path.Combine(
                collectionPaths.DocumentsFolder,
                "WordExports",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            try
            {
                Directory.CreateDirectory(outDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The collection Documents folder could not be prepared." +
                    Environment.NewLine + Environment.NewLine + ex.Message,
                    "Export Word",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            SetStatus($"Export Word ({TemplateKindName(templateKind)} template): " +
                       $"0/{selectedPaths.Count}...");

            // Each file is exported in its own try block. A failure records "file name: message"
            // and the loop continues with the next file.
            for (int i = 0; i < selectedPaths.Count; i++)
            {
                string json = selectedPaths[i];
                try
                {
                    // The output name comes from the JSON file name without extension, with
                    // characters that are invalid in file names replaced by underscores.
                    string baseName = GetSafeBaseName(json);
                    string outWord = Path.Combine(outDir, baseName + ".docx");

                    // Placeholder templates pass null as the last argument and collect validation
                    // messages into warnings. Section-based templates instead receive the chosen
                    // sections and preset.
                    if (templateKind == ExportMode.PlaceholderBased)
                    {
                        var result =
                            CalteMex.WordExport.MuseumSheetPlaceholderWordExporter.FillPlaceholdersFromJson(
                                json,
                                selectedTemplatePath,
                                outWord,
                                null);

                        AddValidationMessages(json, result, warnings);
                    }
                    else
                    {
                        CalteMex.WordExport.MuseumSheetWordExporter.FillFromJson(
                            json,
                            selectedTemplatePath,
                            outWord,
                            selectedSections,
                            preset);
                    }

                    // Only documents that were written successfully are counted and later opened.
                    createdDocuments.Add(outWord);
                    ok++;
                }
                catch (Exception ex)
                {
                    errors.Add(Path.GetFileName(json) + ": " + ex.Message);
                }

                // The status is updated after every file. Refresh repaints the status control
                // during the loop, before control returns to the message loop.
                SetStatus($"Export Word ({TemplateKindName(templateKind)} template): {i + 1}/{selectedPaths.Count}...");
                _status.Refresh();
            }

            // Each created document is opened through the shell. An open failure is added to the
            // errors even though the file counts as OK. For example, 3 exported files with one
            // failing to open give "3 OK, 1 erreur(s)".
            foreach (string createdDocument in createdDocuments)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = createdDocument,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    errors.Add(Path.GetFileName(createdDocument) + ": ouverture Word impossible (" + ex.Message + ")");
                }
            }

            string templateLabel = TemplateKindName(templateKind);

            // The status line always reports the OK count. It adds the error count only when at
            // least one error occurred.
            SetStatus(errors.Count == 0
                ? $"Export Word OK: {ok} fichier(s), gabarit {templateLabel}"
                : $"Export Word: {ok} OK, {errors.Count} erreur(s), gabarit {templateLabel}");

            // A successful run with no warnings shows no dialog, only the status line. Errors make
            // the summary icon a warning; warnings alone keep it informational.
            if (errors.Count > 0 || warnings.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Export terminé.");
                sb.AppendLine();
                sb.AppendLine($"Type de gabarit : {templateLabel}");
                sb.AppendLine($"OK : {ok}");
                sb.AppendLine($"Erreurs : {errors.Count}");
                sb.AppendLine($"Avertissements : {warnings.Count}");

                if (errors.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Erreurs :");
                    sb.AppendLine(string.Join(Environment.NewLine, errors));
                }

                if (warnings.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Avertissements :");
                    sb.AppendLine(string.Join(Environment.NewLine, warnings));
                }

                MessageBox.Show(
                    this,
                    sb.ToString(),
                    "Export fiche muséale (Word)",
                    MessageBoxButtons.OK,
                    errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Each character that Path.GetInvalidFileNameChars reports is replaced with '_'. For
        /// example, "a|b.json" becomes "a_b" on Windows.
        /// </summary>
        private static string GetSafeBaseName(string jsonPath)
        {
            string baseName = Path.GetFileNameWithoutExtension(jsonPath);
            foreach (char ch in Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(ch, '_');
            return baseName;
        }

        /// <summary>
        /// Builds a new ContextMenuStrip and assigns the command items to form fields along the
        /// way, so other form code can reach those items.
        /// </summary>
        private ContextMenuStrip BuildContextMenu()
        {
            var cm = new ContextMenuStrip();

            _miOpenRecordCtx = CreateMenuCommand(
                "OpenRecord",
                "Open specimen",
                null,
                OnOpenRecordClicked);

            _miAddFromExistingCtx = CreateMenuCommand(
                "NewFromSelected",
                "New specimen from this one...",
                "+",
                OnNewFromSelectedClicked);

            _miCompareSelectedCtx = CreateMenuCommand(
                "Compare",
                "Compare selected specimens...",
                null,
                OnCompareSelectedClicked);
            // Compare, readiness, Darwin Core export, archive, institutional publishing, mobile
            // transfer and QR stickers are passed to MarkMenuItem with their licensing feature.
            // The other commands are not.
            CalteMex.UI.FeatureUiManager.MarkMenuItem(_miCompareSelectedCtx, Licensing.CalteMexFeature.CompareSpecimens);

            _miBuildCompositeCtx = CreateMenuCommand(
                "Catalogue",
                "Create Specimen Images Catalogue...",
                "▦",
                OnImagesCatalogueClicked);

            _miExportWordCtx = CreateMenuCommand(
                "ExportWord",
                "Export selected to Word...",
                "⇩",
                OnExportWordClicked);

            _miDarwinCoreReadinessCtx = CreateMenuCommand(
                "DarwinCoreReadiness",
                "Darwin Core readiness...",
                "Dc",
                OnDarwinCoreReadinessClicked);
            CalteMex.UI.FeatureUiManager.MarkMenuItem(_miDarwinCoreReadinessCtx, Licensing.CalteMexFeature.DarwinCoreReadiness);

            _miDarwinCoreExportCtx = CreateMenuCommand(
                "DarwinCoreExport",
                "Export Darwin Core...",
                "Dc",
                OnDarwinCoreExportClicked);
            CalteMex.UI.FeatureUiManager.MarkMenuItem(_miDarwinCoreExportCtx, Licensing.CalteMexFeature.DarwinCoreExport);

            _miDarwinCoreArchiveCtx = CreateMenuCommand(
                "DarwinCoreArchive",
                "Export Darwin Core Archive (DwC-A)...",
                "Da",
                OnDarwinCoreArchiveClicked);
            CalteMex.UI.FeatureUiManager.MarkMenuItem(_miDarwinCoreArchiveCtx, Licensing.CalteMexFeature.DarwinCoreArchive);

            _miInstitutionalDarwinCorePublishingCtx =
                CreateMenuCommand(
                    "InstitutionalDarwinCorePublishing",
                    "Institutional Publishing / DwC Data Package...",
                    "Dp",
                    OnInstitutionalPublishingClicked);
            CalteMex.UI.FeatureUiManager.MarkMenuItem(
                _miInstitutionalDarwinCorePublishingCtx,
                Licensing.CalteMexFeature.InstitutionalDarwinCorePublishing);

            _miPrintLabelCtx = CreateMenuCommand(
                "PrintLabels",
                "Print specimen labels...",
                "P",
                OnPrintLabelsClicked);

            _miSendToMobileCtx = CreateMenuCommand(
                "SendMobile",
                "Send selected to Fossils Mobile...",
                "⇢",
                OnSendToMobileClickedAsync);
            CalteMex.UI.FeatureUiManager.MarkMenuItem(_miSendToMobileCtx, Licensing.CalteMexFeature.FossilsMobileTransfer);

            // The Export / Print submenu lists Word export, the Darwin Core commands and labels
            // first. QR stickers and mobile transfer are appended after the AddRange.
            _miExportPrintCtxRoot = new ToolStripMenuItem("Export / Print");
            _miExportPrintCtxRoot.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miExportWordCtx,
                _miDarwinCoreExportCtx,
                _miDarwinCoreArchiveCtx,
                _miInstitutionalDarwinCorePublishingCtx,
                _miDarwinCoreReadinessCtx,
                _miPrintLabelCtx
            });

            // The QR sticker item is built directly with RenderGlyph instead of CreateMenuCommand,
            // and it is held only in a local variable.
            var miLabelQr = new ToolStripMenuItem(
                "Print QR specimen stickers...",
                RenderGlyph("▣"),
                OnPrintQrStickersClicked);

            CalteMex.UI.FeatureUiManager.MarkMenuItem(miLabelQr, Licensing.CalteMexFeature.QrBarcodeTracking);

            _miExportPrintCtxRoot.DropDownItems.Add(miLabelQr);

            _miExportPrintCtxRoot.DropDownItems.Add(_miSendToMobileCtx);

            _miShowClassifCtx = new ToolStripMenuItem(
                "Classification",
                null,
                OnShowClassificationClicked);

            // Anatomy and morphology starts out visible but disabled.
            _miAnatomyMorphologyCtx = new ToolStripMenuItem(
                "Anatomy and morphology",
                null,
                OnAnatomyMorphologyClicked)
            {
                Visible = true,
                Enabled = false
            };

            _miReferenceCtxRoot = new ToolStripMenuItem("Reference");
            _miReferenceCtxRoot.DropDownItems.Add(_miShowClassifCtx);
            _miReferenceCtxRoot.DropDownItems.Add(_miAnatomyMorphologyCtx);

            _miRecordBackupCtx = CreateMenuCommand(
                "RecordBackup",
                "Create backup of this record",
                "↑",
                OnRecordBackupClicked);

            _miRecordRestoreCtx = CreateMenuCommand(
                "RecordRestore",
                "Restore previous version...",
                "↓",
                OnRecordRestoreClicked);

            _miRecordHistoryCtxRoot = new ToolStripMenuItem("Record History");
            _miRecordHistoryCtxRoot.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miRecordBackupCtx,
                _miRecordRestoreCtx
            });

            _miOpenJsonCtx = CreateMenuCommand(
                "OpenJson",
                "Open JSON",
                null,
                OnOpenJsonClicked);

            _miRevealCtx = CreateMenuCommand(
                "Reveal",
                "Show in Explorer",
                null,
                OnRevealClicked);

            _miCopyPathCtx = CreateMenuCommand(
                "CopyPath",
                "Copy full path",
                null,
                OnCopyPathClicked);

            var fileMenu = new ToolStripMenuItem("File");
            fileMenu.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miOpenJsonCtx,
                _miRevealCtx,
                _miCopyPathCtx
            });

            _miDeleteRecordCtx = CreateMenuCommand(
                "Delete",
                "Delete specimen",
                "×",
                OnDeleteRecordClicked);

            // Top-level order: open and new-from-selected, compare and images catalogue, then the
            // four submenus, with delete last after its own separator.
            cm.Items.Add(_miOpenRecordCtx);
            cm.Items.Add(_miAddFromExistingCtx);
            cm.Items.Add(new ToolStripSeparator());

            cm.Items.Add(_miCompareSelectedCtx);

            cm.Items.Add(_miBuildCompositeCtx);

            cm.Items.Add(new ToolStripSeparator());

            cm.Items.Add(_miExportPrintCtxRoot);
            cm.Items.Add(_miReferenceCtxRoot);
            cm.Items.Add(_miRecordHistoryCtxRoot);
            cm.Items.Add(fileMenu);

            cm.Items.Add(new ToolStripSeparator());

            cm.Items.Add(_miDeleteRecordCtx);

            // ReloadIndexes is subscribed to Opening, so it runs every time before the menu is
            // shown.
            cm.Opening += ReloadIndexes;

            return cm;
        }
    }
}

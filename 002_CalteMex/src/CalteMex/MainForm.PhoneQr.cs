/*
 * Connects the phone scanner window to the specimen collection and opens the location-tracking
 * dialogs. StartMobileSpecimenAccess creates or reuses a single PhoneScannerForm, subscribes to
 * its two events, and asks it for a specimen link. Scans then come back through
 * HandleSpecimenScanReceived, which opens the specimen in the MDI workspace via
 * TryOpenSpecimenFromCode and OpenSpecimenWindow. HandleMobileSpecimenRequested instead loads the
 * record for the phone without opening a window. Both lookups match specimens by UUID in the
 * shared _searchMetaByPath cache, which is rebuilt on a miss and cleared after a location move,
 * and several entry points call RefreshActiveCollection first and stop when no collection is
 * available.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CalteMex.Licensing;
using CalteMex.Entities;
using CalteMex.Search;
using CalteMex.Security;
using CalteMex.LocationTracking;
using CalteMex.Collections;
using CalteMex.Storage;
using PhoneScanner;
using WinFormsMdiPrototype;

namespace CalteMex
{
    partial class MainForm
    {
        /// <summary>
        /// Starts Mobile Specimen Access for a specimen identified by its
        /// stable UUID.
        /// </summary>
        internal bool StartMobileSpecimenAccess(
            Guid specimenId,
            out string displayDescription,
            out DateTimeOffset openedAtUtc,
            out string? error)
        {
            // The outputs are set before any check, so every early return leaves them defined: an
            // empty description, a default timestamp and no error.
            displayDescription = string.Empty;
            openedAtUtc = default;
            error = null;

            // An empty Guid is treated as a specimen without a stable identifier and is rejected
            // before any license or window work.
            if (specimenId == Guid.Empty)
            {
                error = "The current specimen does not have a stable CalteMex identifier.";
                return false;
            }

            if (!RequireFeature(
                CalteMexFeature.MobileSpecimenAccess))
            {
                error = "Mobile specimen access is not enabled by the current " +
                        "CalteMex edition/license.";

                return false;
            }

            // Refresh first so the availability check below reflects the current collection.
            RefreshActiveCollection();

            if (_collectionContext.Paths == null ||
                !IsActiveCollectionAvailable)
            {
                error = "Select an available collection before starting " +
                        "Mobile Specimen Access.";

                return false;
            }

            try
            {
                // Only one scanner window is kept in _phoneScannerForm. A new one is created, and
                // its handlers attached, only when none exists or the previous one was disposed,
                // so each window gets its handlers once.
                if (_phoneScannerForm == null ||
                    _phoneScannerForm.IsDisposed)
                {
                    var form = new PhoneScannerForm(false, true, true);

                    _phoneScannerForm = form;

                    form.SpecimenScanReceived +=
                        HandleSpecimenScanReceived;

                    form.MobileSpecimenRequested +=
                        HandleMobileSpecimenRequested;

                    // The closure captures this particular form. The ReferenceEquals check keeps a
                    // late FormClosed from an older window from clearing the field after a newer
                    // window has replaced it.
                    form.FormClosed += (_, _) =>
                    {
                        if (ReferenceEquals(_phoneScannerForm, form))
                        {
                            _phoneScannerForm = null;
                        }
                    };
                }

                // Shown modeless with the main form as owner, and only when hidden; a visible
                // window is just restored and focused below.
                if (!_phoneScannerForm.Visible)
                {
                    _phoneScannerForm.Show(this);
                }

                // Restores a minimized scanner before bringing it to the front so the user can see
                // it.
                _phoneScannerForm.WindowState =
                    FormWindowState.Normal;

                _phoneScannerForm.BringToFront();
                _phoneScannerForm.Activate();

                // The scanner form produces the link itself. Its return value and its three
                // outputs become this method's result unchanged.
                return _phoneScannerForm.TryGetSpecimenLinkWithError(
                    specimenId,
                    out displayDescription,
                    out openedAtUtc,
                    out error);
            }
            catch (Exception ex)
            {
                // Any exception from creating, showing or querying the form becomes a false
                // result, with the exception message after a blank line, so callers get an error
                // string rather than an exception.
                error = "CalteMex could not start Mobile Specimen Access.\r\n\r\n"
                      + ex.Message;

                return false;
            }
        }


        /// <summary>
        /// Handles a scan arriving from the phone. It opens the specimen in the workspace and
        /// reports back through the LookupRequest with exactly one of MarkFound, MarkNotFound or
        /// MarkError.
        /// </summary>
        private void HandleSpecimenScanReceived(
            object? sender,
            LookupRequest e)
        {
            try
            {
                if (TryOpenSpecimenFromCode(
                        e.SpecimenId,
                        out var displayDescription,
                        out var failureMessage))
                {
                    e.MarkFound(displayDescription);
                }
                else
                {
                    e.MarkNotFound(failureMessage);
                }
            }
            catch (Exception ex)
            {
                e.MarkError(ex.Message);
            }
        }

        /// <summary>
        /// Handles the phone asking for a specimen's data. Unlike the scan handler it opens no
        /// window: it loads the JSON record and returns it with its path and a display descriptor.
        /// A missing collection, repository folder, index entry, file or record each ends in
        /// MarkNotFound, and exceptions end in MarkError.
        /// </summary>
        private void HandleMobileSpecimenRequested(
            object? sender,
            MobileSpecimenRequestEventArgs e)
        {
            try
            {
                RefreshActiveCollection();

                // The repository root is verified here because FindSearchMetaBySpecimenId
                // enumerates it with a null-forgiving operator.
                if (_collectionContext.Paths == null ||
                    !IsActiveCollectionAvailable ||
                    string.IsNullOrWhiteSpace(_specimensRepositoryRoot) ||
                    !Directory.Exists(_specimensRepositoryRoot))
                {
                    e.MarkNotFound();
                    return;
                }

                var meta = FindSearchMetaBySpecimenId(
                    e.SpecimenId);

                if (meta == null ||
                    string.IsNullOrWhiteSpace(meta.Path) ||
                    !File.Exists(meta.Path))
                {
                    e.MarkNotFound();
                    return;
                }

                // The index entry's file is checked above, but the loader may still return null
                // for content it cannot use, which is reported as not found.
                var record =
                    MuseumJsonLoader.LoadFromFile(meta.Path);

                if (record == null)
                {
                    e.MarkNotFound();
                    return;
                }

                var inventory = meta.Inventory?.Trim() ?? string.Empty;
                var taxon = meta.Taxon?.Trim() ?? string.Empty;

                // Prefers "inventory — taxon", then either value alone, then the file name without
                // extension. For example, inventory " A-12 " with an empty taxon gives "A-12", and
                // both empty with path ".../x.json" gives "x". TryOpenSpecimenFromCode uses the
                // same rule.
                var descriptor =
                    !string.IsNullOrWhiteSpace(inventory) &&
                    !string.IsNullOrWhiteSpace(taxon)
                        ? inventory + " — " + taxon
                        : !string.IsNullOrWhiteSpace(inventory)
                            ? inventory
                            : !string.IsNullOrWhiteSpace(taxon)
                                ? taxon
                                : Path.GetFileNameWithoutExtension(meta.Path);

                e.MarkFound(
                    new SpecimenLoadResult(
                        record,
                        meta.Path,
                        descriptor));
            }
            catch (Exception ex)
            {
                e.MarkError(ex);
            }
        }

        /// <summary>
        /// Looks up metadata by UUID, first among cached entries that pass
        /// IsSearchMetaInRepository. It then scans every .json file under the repository root,
        /// recursively, parsing and caching files not yet in the cache. Returns null when nothing
        /// matches.
        /// </summary>
        private FossilSearchMeta? FindSearchMetaBySpecimenId(
            Guid specimenId)
        {
            // The null-conditional guards against null values stored in the cache.
            var indexed = _searchMetaByPath.Values
                .Where(IsSearchMetaInRepository)
                .FirstOrDefault(v => v?.UniqueId == specimenId);

            if (indexed != null)
            {
                return indexed;
            }

            foreach (var path in Directory.EnumerateFiles(
                _specimensRepositoryRoot!,
                "*.json",
                SearchOption.AllDirectories))
            {
                // Normalizing means the same file reached through different path forms maps to one
                // cache key.
                var normalized = Path.GetFullPath(path);

                try
                {
                    // Files already cached are not read again; only new ones are parsed from UTF-8
                    // text.
                    if (!_searchMetaByPath.TryGetValue(
                        normalized,
                        out var meta))
                    {
                        var json = File.ReadAllText(normalized, Encoding.UTF8);

                        meta = FossilSearchMeta.FromJson(
                            normalized,
                            json);

                        // Each parsed file is cached whether or not it matches, so later lookups
                        // skip re-reading it.
                        _searchMetaByPath[normalized] = meta;
                    }

                    // The first match in enumeration order wins, and later files with the same
                    // UUID are not examined.
                    if (meta.UniqueId == specimenId)
                    {
                        return meta;
                    }
                }
                catch
                {
                    // Ignore unreadable/malformed records during lookup.
                }
            }

            return null;
        }


        /// <summary>
        /// Opens a record inside the classification MDI workspace.
        /// </summary>
        private void OpenSpecimenWindow(string path)
        {
            // Normalized so the duplicate-open check compares full paths.
            path = Path.GetFullPath(path);

            var existing = FindOpenSpecimenView(path);

            // If the record is already shown, that view is focused instead of loading the file a
            // second time.
            if (existing != null)
            {
                existing.Activate();
                existing.BringToFront();

                SetStatus($"Already open: {Path.GetFileName(path)}");
                return;
            }

            // The target view is chosen in order: the remembered classification view, then the
            // active MDI child, then the first classification child passing CanCompareView, then
            // one from EnsureClassificationView.
            var target =
                _classificationView != null &&
                !_classificationView.IsDisposed
                    ? _classificationView
                    : null;

            if (target == null)
            {
                target = ActiveMdiChild as ScientificClassificationViewForm;

                // An active child that is a comparison form, or whose title starts with "[PRO
                // PREVIEW]", is passed over so the record does not replace its contents.
                if (target != null &&
                    (_comparisonForms.Contains(target) ||
                     target.Text.StartsWith(
                        "[PRO PREVIEW]",
                        StringComparison.OrdinalIgnoreCase)))
                {
                    target = null;
                }
            }

            if (target == null)
            {
                target = MdiChildren
                    .OfType<ScientificClassificationViewForm>()
                    .FirstOrDefault(CanCompareView);
            }

            if (target == null)
            {
                target = EnsureClassificationView(path);
            }
            else if (
                _classificationView == null ||
                _classificationView.IsDisposed)
            {
                // A reused view becomes the remembered one when that reference is missing or
                // disposed, so later opens go to the same view.
                _classificationView = target;
            }

            // The record is loaded before the view is activated, and the pending display refresh
            // is resumed only once the view is in front.
            target.LoadRecord(path);

            target.Activate();
            target.BringToFront();
            target.ResumePendingRecordDisplayRefresh();
        }

        /// <summary>
        /// Scan-load one specimen by stable UUID.
        /// </summary>
        private bool TryOpenSpecimenFromCode(
            Guid specimenId,
            out string descriptor,
            out string? failureMessage)
        {
            descriptor = string.Empty;
            failureMessage = null;

            RefreshActiveCollection();

            if (_collectionContext.Paths == null ||
                !IsActiveCollectionAvailable)
            {
                failureMessage =
                    "No active collection is available on the CalteMex workstation.";

                return false;
            }

            // Scans only open specimens, so the application is switched to specimen mode. Because
            // the switch may not take effect, the mode is checked again afterwards.
            if (_currentKind != CollectionKind.Specimens)
            {
                ApplyApplicationMode(
                    CollectionKind.Specimens,
                    false);

                if (_currentKind != CollectionKind.Specimens)
                {
                    failureMessage =
                        "CalteMex could not switch to the specimen collection.";

                    return false;
                }
            }

            // Indexing before the lookup ensures the cache covers the repository's records.
            IndexRepositoryMetadata();

            var meta = _searchMetaByPath.Values
                .Where(IsSearchMetaInRepository)
                .FirstOrDefault(v => v.UniqueId == specimenId);

            // On a miss the cache is cleared and rebuilt from scratch, so stale entries cannot
            // hide a record that was added or changed on disk.
            if (meta == null)
            {
                _searchMetaByPath.Clear();
                IndexRepositoryMetadata();

                meta = _searchMetaByPath.Values
                    .Where(IsSpecimenInRepository)
                    .FirstOrDefault(v => v.UniqueId == specimenId);
            }

            // The file is checked again because a cached entry can point to a file that has since
            // been removed.
            if (meta == null ||
                string.IsNullOrWhiteSpace(meta.Path) ||
                !File.Exists(meta.Path))
            {
                failureMessage =
                    "The specimen code is valid, but no matching specimen exists " +
                    "in the active collection.";

                return false;
            }

            // Opens the record, selects it in the index list and reports it in the status bar
            // before the descriptor is built for the phone.
            OpenSpecimenWindow(meta.Path);
            SelectIndexItemByPath(meta.Path);

            SetStatus(
                "Phone QR/barcode specimen found: " +
                Path.GetFileName(meta.Path));

            var inv = meta.Inventory?.Trim() ?? string.Empty;
            var tax = meta.Taxon?.Trim() ?? string.Empty;

            // Same descriptor rule as in HandleMobileSpecimenRequested: "inventory — taxon", then
            // either value alone, then the file name.
            descriptor =
                !string.IsNullOrWhiteSpace(inv) &&
                !string.IsNullOrWhiteSpace(tax)
                    ? inv + " — " + tax
                    : !string.IsNullOrWhiteSpace(inv)
                        ? inv
                        : !string.IsNullOrWhiteSpace(tax)
                            ? tax
                            : Path.GetFileNameWithoutExtension(meta.Path);

            return true;
        }

        /// <summary>
        /// Starts a scan-driven location move for the active collection.
        /// </summary>
        private void StartQrBarcodeLocationScan()
        {
            // Without the license feature the method returns without any message of its own.
            if (!RequireFeature(CalteMexFeature.QrBarcodeTracking))
            {
                return;
            }

            RefreshActiveCollection();

            var paths = _collectionContext.Paths;
            if (paths == null || !IsActiveCollectionAvailable)
            {
                MessageBox.Show(
                    this,
                    "Select an available collection before using scan-based location moves.",
                    "Location Scan",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Stored settings pass through the edition policy, and only the effective result
                // decides whether QR and barcode workflows are allowed.
                var loadedScanSettings =
                    new LocationTrackingSettingsStore(paths).Load();

                var effectiveScanSettings =
                    LocationEditionPolicy.Effective(loadedScanSettings);

                if (!effectiveScanSettings.EnableQrBarcode)
                {
                    MessageBox.Show(
                        this,
                        "QR / barcode workflows are disabled for the current " +
                        "Location Tracking Mode. Enable them in Collection Location " +
                        "Manager → Tracking Mode.",
                        "Location Scan",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // The dialog is read-only when the collection is read-only or the license session
                // cannot modify data.
                using var form = new ScanMoveForm(
                    paths,
                    IsActiveCollectionReadOnly ||
                    !CalteMexLicenseSession.Current.CanModify);

                form.ShowDialog(this);

                // A move may have changed specimen metadata, so drop the cached
                // search metadata and rebuild it.
                _searchMetaByPath.Clear();
                IndexRepositoryMetadata();
            }
            catch (Exception ex)
            {
                // Failures in loading settings, running the dialog or reindexing are shown as an
                // error box rather than propagated.
                MessageBox.Show(this, ex.Message, "Location Scan",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the Location Analytics dashboard.
        /// </summary>
        private void ShowLocationAnalytics()
        {
            RefreshActiveCollection();

            var paths = _collectionContext.Paths;
            if (paths == null || !IsActiveCollectionAvailable)
            {
                MessageBox.Show(
                    this,
                    "Select an available collection before viewing location analytics.",
                    "Location Analytics",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Modal, and disposed by the using declaration when the method returns.
            using var form = new LocationAnalyticsForm(paths);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Shows location audits and movement history.
        /// </summary>
        private void ShowLocationAudits()
        {
            RefreshActiveCollection();

            var paths = _collectionContext.Paths;
            if (paths == null || !IsActiveCollectionAvailable)
            {
                MessageBox.Show(
                    this,
                    "Select an available collection before viewing location audits.",
                    "Location Audits",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Modal, and disposed by the using declaration when the method returns, like the
            // analytics dialog.
            using var form = new LocationAuditHistoryForm(paths);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Manages shared storage locations.
        /// </summary>
        private void ShowStorageLocations()
        {
            // Requires both the licensed feature and an administrator session. A non-administrator
            // returns silently here.
            if (!RequireFeature(
                CalteMexFeature.SharedStorageAdministration))
            {
                return;
            }

            if (!CalteMexSession.IsAdministrator)
            {
                return;
            }

            try
            {
                using var form = new StorageLocationsForm();

                // Storage paths are reloaded only when the dialog ends with OK, so cancelling
                // leaves the current paths in effect.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    CalteMexStoragePaths.Reload();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Storage locations",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}

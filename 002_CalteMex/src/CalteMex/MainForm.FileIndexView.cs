/*
 * Drives the index list's keyboard browsing. While a navigation key is held, the status shows a
 * loading message and the classification view's pending display refresh is paused. On key-up or
 * selection, the selected full path and mode are captured in `_pendingIndexOpenPath` and
 * `_pendingIndexOpenKind`, and `_indexKeyboardOpenTimer` is started for a deferred open. Each new
 * selection cancels the previous background warmup of a neighboring specimen held in
 * `_neighborSpecimenWarmupCts`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PhoneScanner;
using CalteMex;
using CalteMex.Collections;
using CalteMex.Licensing;
using Control = System.Windows.Forms.Control;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        private static bool IsNavigationKey(Keys key)
        {
            return key == Keys.Up ||
                   key == Keys.Down ||
                   key == Keys.Home ||
                   key == Keys.End ||
                   key == Keys.PageUp ||
                   key == Keys.PageDown;
        }

        /// <summary>
        /// Resolves the selected index entry to an absolute path. It returns false with an empty
        /// path when nothing is selected, the entry path is blank, or GetFullPath throws.
        /// </summary>
        private bool TryGetSelectedPath(out string path)
        {
            path = string.Empty;

            var info = GetSelectedIndexEntry();
            if (info is null)
            {
                return false;
            }

            string selectedPath = GetEntryPath(info);

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return false;
            }

            try
            {
                path = Path.GetFullPath(selectedPath);
                return true;
            }
            catch
            {
                path = string.Empty;
                return false;
            }
        }

        private static void TraceNavigation(string message)
        {
            Trace.WriteLine($"[PERF][MainForm][{DateTime.Now:HH:mm:ss.fff}][NAV] {message}");
        }

        private static string FormatElapsed(Stopwatch stopwatch)
        {
            return $"{stopwatch.Elapsed.TotalMilliseconds:N1} ms";
        }

        /// <summary>
        /// The field is cleared before cancelling, so a warmup started later is never affected by
        /// this call. Exceptions from Cancel are ignored, and the source is always disposed.
        /// </summary>
        private void CancelNeighborWarmup()
        {
            var old = _neighborSpecimenWarmupCts;
            _neighborSpecimenWarmupCts = null;

            if (old is null)
            {
                return;
            }

            try
            {
                old.Cancel();
            }
            catch
            {
            }

            old.Dispose();
        }

        /// <summary>
        /// Starts a background preload for a record next to the current selection, and only in
        /// Specimens mode with a selected row. Neighbor paths are collected from the rows directly
        /// above and below, excluding `currentPath`. Only the first collected path is preloaded:
        /// the row above when it exists, otherwise the row below.
        /// </summary>
        private void StartNeighborWarmup(string currentPath)
        {
            if (_currentKind != CollectionKind.Specimens ||
                string.IsNullOrWhiteSpace(currentPath) ||
                _indexList.SelectedIndices.Count == 0)
            {
                CancelNeighborWarmup();
                return;
            }

            int selectedIndex = _indexList.SelectedIndices[0];

            // Warm the next and previous visible rows, because arrow-key and mouse
            // browsing commonly move to one of those records.
            var neighborPaths = new List<string>(2);
            AddNeighbor(selectedIndex - 1);
            AddNeighbor(selectedIndex + 1);

            CancelNeighborWarmup();

            if (neighborPaths.Count == 0)
            {
                return;
            }

            // Stored so that the next selection or navigation key can cancel this warmup before it
            // starts.
            var cts = new CancellationTokenSource();
            _neighborSpecimenWarmupCts = cts;
            var token = cts.Token;

            // The token is checked once before the work starts, and once the preload is running
            // it is not interrupted. The result is discarded and errors are swallowed.
            _ = Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    CalteMex.Persistence.MuseumRecordCache.Preload(neighborPaths[0], out _);
                }
                catch
                {
                }
            }, token);

            // Skips out-of-range rows, rows whose Tag is not an IndexEntry, blank paths, and the
            // current record compared case-insensitively.
            void AddNeighbor(int index)
            {
                if (index < 0 || index >= _indexList.Items.Count)
                {
                    return;
                }

                if (_indexList.Items[index].Tag is not IndexEntry item)
                {
                    return;
                }

                string path = GetEntryPath(item);

                if (!string.IsNullOrWhiteSpace(path) &&
                    !string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    neighborPaths.Add(path);
                }
            }
        }

        /// <summary>
        /// Runs on every key-down, including auto-repeat. The open timer and warmup are stopped
        /// each time, but the loading status and paused display happen only on the first press,
        /// guarded by `_indexNavigationKeyDown`.
        /// </summary>
        private void HandleIndexNavigationKeyDown()
        {
            _indexKeyboardOpenTimer.Stop();
            CancelNeighborWarmup();

            if (_indexNavigationKeyDown)
            {
                return;
            }

            _indexNavigationKeyDown = true;
            _indexSelectionInitiatedByUser = true;
            _pendingIndexOpenPath = null;

            ShowLoadingStatus();
            PausePendingDisplay();
        }

        /// <summary>
        /// When nothing valid is selected, the paused display is resumed and the record actions are
        /// reset. Otherwise the deferred open is scheduled through the timer.
        /// </summary>
        private void HandleIndexNavigationKeyUp()
        {
            _indexNavigationKeyDown = false;
            _indexSelectionInitiatedByUser = false;
            _indexKeyboardOpenTimer.Stop();

            if (!TryCapturePendingOpenPath())
            {
                ResumePendingDisplay();
                UpdateRecordActions(null, true);
                UpdateComparisonScrollVisibility(null);
                return;
            }

            ShowLoadingStatus();
            _indexKeyboardOpenTimer.Start();
        }

        /// <summary>
        /// Specimens mode only. `_status.Update` forces an immediate repaint so the message appears
        /// before the UI thread blocks on loading.
        /// </summary>
        private void ShowLoadingStatus()
        {
            if (_currentKind != CollectionKind.Specimens ||
                _statusLabel is null)
            {
                return;
            }

            string message = "Please wait — loading the selected specimen...";

            SetStatus(message);
            _status.Update();
        }

        /// <summary>
        /// The mode is captured together with the path, so the deferred open knows which kind of
        /// record the path belongs to.
        /// </summary>
        private bool TryCapturePendingOpenPath()
        {
            if (!TryGetSelectedPath(out var selectedPath))
            {
                _pendingIndexOpenPath = null;
                return false;
            }

            _pendingIndexOpenPath = selectedPath;
            _pendingIndexOpenKind = _currentKind;
            return true;
        }

        /// <summary>
        /// Same deferred-open scheduling as key-up, but without the loading status, for selection
        /// changes that do not come from held navigation keys.
        /// </summary>
        private void HandleIndexKeyboardSelection()
        {
            _indexKeyboardOpenTimer.Stop();
            CancelNeighborWarmup();

            if (!TryCapturePendingOpenPath())
            {
                ResumePendingDisplay();
                UpdateRecordActions(null, true);
                UpdateComparisonScrollVisibility(null);
                return;
            }

            _indexKeyboardOpenTimer.Start();
        }

        /// <summary>
        /// Clears every pending-open flag and resumes the display, so the classification view is
        /// not left paused after a collection reset.
        /// </summary>
        private void CancelPendingIndexOpen()
        {
            _indexKeyboardOpenTimer.Stop();
            _pendingIndexOpenPath = null;
            _indexNavigationKeyDown = false;
            _indexSelectionInitiatedByUser = false;
            ResumePendingDisplay();
        }

        private void PausePendingDisplay()
        {
            if (_currentKind != CollectionKind.Specimens ||
                _classificationView is null ||
                _classificationView.IsDisposed)
            {
                return;
            }

            _classificationView.PausePendingRecordDisplayRefresh();
        }

        private void ResumePendingDisplay()
        {
            if (_currentKind != CollectionKind.Specimens ||
                _classificationView is null ||
                _classificationView.IsDisposed)
            {
                return;
            }

            _classificationView.ResumePendingRecordDisplayRefresh();
        }

        /// <summary>
        /// Cancels the classification view's deferred refresh unless the target path is the record
        /// it already has loaded. Both paths are normalised and compared case-insensitively. If
        /// normalisation throws, execution falls through to the cancel.
        /// </summary>
        private void CancelStaleRecordDisplay(string? currentPath = null)
        {
            if (_currentKind != CollectionKind.Specimens ||
                _classificationView is null ||
                _classificationView.IsDisposed)
            {
                return;
            }

            // If the already-loaded record is the one being displayed, let
            // its deferred refresh run.
            if (!string.IsNullOrWhiteSpace(currentPath) &&
                !string.IsNullOrWhiteSpace(_classificationView.LoadedPath))
            {
                try
                {
                    var loadedPath = System.IO.Path.GetFullPath(_classificationView.LoadedPath);
                    var targetPath = System.IO.Path.GetFullPath(currentPath);

                    if (string.Equals(loadedPath, targetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                catch
                {
                }
            }

            _classificationView.CancelPendingRecordDisplayRefresh();
        }
    }
}

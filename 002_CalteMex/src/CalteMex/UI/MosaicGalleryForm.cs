/*
 * Shows a full-screen, borderless, topmost mosaic of catalog images that closes on any key but F1,
 * on the mouse wheel, on pointer movement or on a click, and on a tile double-click can open that
 * record. When the form is shown, LoadAsync scans the top level of JsonFolder on a worker thread,
 * and CatalogScanner turns each JSON record into an image path plus a caption chosen in taxonomy
 * or formation mode. The resulting list goes to MosaicCanvas, which picks a grid and maps each
 * slot to an item index. While more items exist than slots, a timer swaps one random slot for a
 * hidden item. Thumbnails load off the UI thread under a concurrency limit into an LRU cache and
 * repaint only their own tile, and closing cancels the scan and the loads and empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// ToolboxItem(false) and DesignerCategory("Code") keep the designer from offering this form as
    /// a toolbox item or opening it as a designable surface.
    /// </summary>
    [ToolboxItem(false)]
    [DesignerCategory("Code")]
    public sealed class MosaicGalleryForm : Form
    {
        // ============================================================
        // 6×3 PORTRAIT DEFAULT
        // ============================================================

        private const int DefaultRows = 3;
        /// <summary>
        /// ChooseGrid never goes past DefaultRows by DefaultCols, so at most 18 slots show at once.
        /// </summary>
        private const int DefaultCols = 6;
        /// <summary>
        /// This is the smallest short side a tile may have when there are more items than the
        /// largest grid holds; the canvas raises values below 64 to 64.
        /// </summary>
        private const int TileMinPx = 320;

        /// <summary>
        /// Cover fills each tile and crops the overflow, while contain fits the whole image and
        /// leaves black bars.
        /// </summary>
        private const bool UseCoverMode = true;

        /// <summary>
        /// This is the delay between single-tile swaps; the canvas raises anything under 250 ms to
        /// 250.
        /// </summary>
        private const int ReplaceIntervalMs = 1400;
        /// <summary>
        /// This caps how many thumbnail decodes run at once, enforced by the canvas semaphore.
        /// </summary>
        private const int MaxConcurrentLoadsConst = 8;
        /// <summary>
        /// This is how many thumbnails stay cached before the least recently used are disposed.
        /// </summary>
        private const int MaxThumbCacheItemsConst = 1500;

        private const bool Taxon_Visible = true; // No longer used.

        // Tolerance (px) before mouse movement triggers exit.
        // Prevents accidental close during a launch/open transition.
        private const int MouseExitThreshold = 8;

        // ---------- Public API ----------

        public string JsonFolder { get; }
        /// <summary>
        /// It is invoked with the record's JSON path after a tile double-click. It is copied to the
        /// canvas in LoadAsync, so it must be set before the form is shown.
        /// </summary>
        public Action<string>? OpenRecordPath;

        /// <summary>
        /// This flag is copied in LoadAsync, like OpenRecordPath. When true, parenthesised text is
        /// removed from captions at paint time.
        /// </summary>
        public bool StripParenthesesInLabel = true;

        // ---------- State ----------

        private readonly bool _isInModeSites;
        private readonly MosaicCanvas _canvas;
        private readonly Button _helpButton = new Button();
        /// <summary>
        /// This token source cancels the folder scan; it is replaced on each LoadAsync and disposed
        /// by Cleanup.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// This is the pointer position at the first move event. It stays null until then, so the
        /// first move only records the origin.
        /// </summary>
        private Point? _mouseStart = null;
        /// <summary>
        /// This timer fires one double-click interval after a single press and closes the form; the
        /// second press of a double-click stops it first.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pressCloseTimer = new System.Windows.Forms.Timer { Interval = SystemInformation.DoubleClickTime };

        // ---------- Ctor ----------

        public MosaicGalleryForm(string jsonFolder, bool isInModeSites)
        {
            JsonFolder = jsonFolder;
            _isInModeSites = isInModeSites;
            // The form is borderless, maximized and topmost so the mosaic covers the whole screen.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;

            // KeyPreview lets the form see keys before the focused child does, so every key
            // reaches the handler below.
            KeyPreview = true;
            CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.MosaicGalleryAndIdleDisplay);

            // F1 opens context help and is marked handled; every other key closes the gallery.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.F1)
                {
                    CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.MosaicGalleryAndIdleDisplay);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }

                Close();
            };

            // The canvas applies its own lower bounds to these values, so the constants above are
            // requests rather than exact settings.
            _canvas = new MosaicCanvas(
                defaultRows: DefaultRows,
                defaultCols: DefaultCols,
                tileMinPx: TileMinPx,
                useCover: UseCoverMode,
                replaceIntervalMs: ReplaceIntervalMs,
                maxConcurrentLoads: MaxConcurrentLoadsConst,
                maxThumbCacheItems: MaxThumbCacheItemsConst)
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
            };

            Controls.Add(_canvas);

            _helpButton.Text = "?";
            _helpButton.Size = new Size(40, 36);
            // The button is placed from the client width at construction, and Math.Max keeps it at
            // least 8 px from the left. The right anchor then keeps that right-edge gap as the
            // form maximizes.
            _helpButton.Location = new Point(Math.Max(8, ClientSize.Width - _helpButton.Width - 12), 12);
            _helpButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _helpButton.TabStop = false;
            _helpButton.AccessibleName = "Mosaic Gallery help";
            _helpButton.Click += (sender, e) => CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.MosaicGalleryAndIdleDisplay);

            var helpTip = new ToolTip();
            helpTip.SetToolTip(_helpButton, ToolTipTextFormatter.Wrap("Help for Mosaic Gallery", 72));
            // The tooltip is not owned by the button, so it is disposed together with the button.
            _helpButton.Disposed += (sender, e) => helpTip.Dispose();

            Controls.Add(_helpButton);
            // Controls added later sit lower in the z-order, so without this call the docked
            // canvas would cover the button.
            _helpButton.BringToFront();

            // The canvas fills the form and receives its own mouse events, so the same close
            // handlers are attached to both the form and the canvas. A single press closes the
            // view once the double-click time has passed; the second press of a double-click
            // stops that close, and the double-click closes the view (on a tile the canvas
            // closes it and then opens the tile's record).
            _pressCloseTimer.Tick += (_, _) => Close();
            // The timer is a component outside Controls, so it is disposed explicitly along with
            // the form.
            Disposed += (_, _) => _pressCloseTimer.Dispose();
            MouseDown += OnMousePress;
            MouseDoubleClick += (_, _) => Close();
            MouseWheel += (_, _) => Close();
            MouseMove += OnMouseMove;

            _canvas.MouseDown += OnMousePress;
            _canvas.MouseDoubleClick += (_, _) => Close();
            _canvas.MouseWheel += (_, _) => Close();
            _canvas.MouseMove += OnMouseMove;

            // Loading starts only once the window is visible, so the first grid is computed from
            // the maximized client size.
            Shown += async (_, _) => await LoadAsync();
            // Closing cancels the scan and stops and empties the canvas before the window goes
            // away.
            FormClosing += (_, _) => Cleanup();
        }

        private void OnMousePress(object? sender, MouseEventArgs e)
        {
            // Clicks is 1 for a first press and 2 for the second press of a double-click. Only a
            // first press arms the close timer, so a double-click reaches the double-click
            // handlers instead of closing on its first press.
            if (e.Clicks > 1) _pressCloseTimer.Stop();
            else _pressCloseTimer.Start();
        }

        /// <summary>
        /// Checks if the mouse has moved a meaningful distance from its start position.
        /// Uses Manhattan distance (sum of axes) instead of Euclidean (sqrt).
        /// </summary>
        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            // Capture start position on first move
            if (_mouseStart == null)
            {
                _mouseStart = e.Location;
                return;
            }

            // Calculate distance using Manhattan metric
            int dX = Math.Abs(e.X - _mouseStart.Value.X);
            int dY = Math.Abs(e.Y - _mouseStart.Value.Y);
            // For example, moving 5 px right and 3 px up gives 5 + 3 = 8, which reaches
            // MouseExitThreshold and closes the form; 4 right and 3 up gives 7 and does not.
            int distance = dX + dY;

            // Close when exceeding tolerance threshold
            if (distance >= MouseExitThreshold)
                Close();
        }

        /// <summary>
        /// LoadAsync and FormClosing both call this. It cancels the scan token, then has the canvas
        /// stop its timer, cancel its loads and dispose its cached thumbnails.
        /// </summary>
        private void Cleanup()
        {
            // Exceptions from Cancel, such as those thrown by registered callbacks, are ignored so
            // teardown continues.
            try { _cts?.Cancel(); } catch { }
            _cts?.Dispose();
            _cts = null;

            _canvas.Reset();
        }

        // ---------- Load ----------

        private async Task LoadAsync()
        {
            // Each load starts from a clean state: any earlier scan token is cancelled and the
            // canvas is reset.
            Cleanup();

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // The hooks are copied here, so changes to the form's fields after this point do not
            // reach the canvas.
            _canvas.OpenRecordPath = OpenRecordPath;
            _canvas.StripParenthesesInLabel = StripParenthesesInLabel;

            try
            {
                // The scan runs on the thread pool, and the await resumes on the UI thread, where
                // SetItems may touch the control.
                var items = await Task.Run(() => CatalogScanner.ScanFolder(JsonFolder, _isInModeSites, token), token);
                _canvas.SetItems(items);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation on close is silent; any other scan failure is reported in a message
                // box owned by the form.
                MessageBox.Show(this, ex.Message, "MosaicGalleryForm", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// This holds one displayable catalog entry: its JSON file, the resolved image file and the
        /// caption text. The scanner always leaves ParentLabel empty.
        /// </summary>
        private sealed class CatalogRecord
        {
            public string JsonPath { get; set; } = "";
            public string ImagePath { get; set; } = "";
            public string Label { get; set; } = "";
            public string ParentLabel { get; set; } = "";
        }

        /// <summary>
        /// The scanner turns a folder of JSON records into CatalogRecords and skips any record that
        /// does not yield a resolvable image.
        /// </summary>
        private static class CatalogScanner
        {
            /// <summary>
            /// Only *.json files directly in rootFolder are read, and a missing folder gives an
            /// empty list.
            /// </summary>
            public static List<CatalogRecord> ScanFolder(string rootFolder, bool tmpIsFormations, CancellationToken token)
            {
                // The list is pre-sized for large catalogs so adding items rarely grows it.
                var items = new List<CatalogRecord>(40960);
                if (!Directory.Exists(rootFolder)) return items;

                foreach (var jsonPath in Directory.EnumerateFiles(rootFolder, "*.json", SearchOption.TopDirectoryOnly))
                {
                    // This check sits outside the try so cancellation can stop the scan. A
                    // cancellation thrown inside FastScanOne is swallowed by the per-file catch
                    // and surfaces here on the next file, if there is one.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // Unreadable or malformed files throw and are skipped by the empty catch,
                        // and records without an image path are dropped as well.
                        var item = FastScanOne(jsonPath, tmpIsFormations, token);
                        if (item != null && !string.IsNullOrWhiteSpace(item.ImagePath))
                            items.Add(item);
                    }
                    catch { }
                }

                return items;
            }

            /// <summary>
            /// Reads the JSON file as UTF-8 bytes and extracts the image path
            /// and the label fields with System.Text.Json.Utf8JsonReader.
            /// </summary>
            private static CatalogRecord? FastScanOne(string jsonPath, bool tmpIsFormations, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();

                var bytes = File.ReadAllBytes(jsonPath);
                // The bytes are read once and parsed twice: a JsonDocument pass finds the image
                // and a forward-only reader pass collects the caption fields.
                var reader = new Utf8JsonReader(bytes, isFinalBlock: true, default);

                // The document pass handles source_and_assets.images as either an object or an
                // array. The reader pass below fills imageSource only while it is still blank.
                string? imageSource = TryReadExtractedImageFast(bytes);

                // Ancestry collection (taxonomy for Taxon mode,
                // lithostratigraphy for Formation mode). The stack maintains the
                // current property path so each scalar value can be matched
                // against its full dotted path.
                var stack = new List<string>(8);

                // The taxonomy ranks and stratigraphic names are collected in one pass, and each
                // keeps the last string seen at its path.
                string? fSpecies = null, fGenus = null, fFamily = null, fOrder = null, fClass = null, fPhylum = null;
                string? sFormation = null, sGroup = null, sRegion = null, sLocality = null;
                // These record identity strings serve as later fallbacks in formation mode.
                string? designation = null, summaryShort = null, titleFallback = null;

                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();

                    if (reader.TokenType == JsonTokenType.PropertyName)
                    {
                        var propName = reader.GetString() ?? "";

                        // This moves from the property name to its value token, and the loop stops
                        // if none follows.
                        if (!reader.Read()) break;

                        if (reader.TokenType == JsonTokenType.StartObject ||
                            reader.TokenType == JsonTokenType.StartArray)
                        {
                            // An object or array value pushes its property name so nested scalars
                            // get the full dotted path; the matching End token pops the name.
                            stack.Add(propName);
                            continue;
                        }

                        // Scalar value for this property.
                        var fullPath = BuildPath(stack, propName);

                        // For example, in
                        // {"source_and_assets":{"images":{"extracted_file":"a.jpg"}}} the stack
                        // holds source_and_assets and images, so the path matches. When images is
                        // an array, its elements push "[]" and the path becomes
                        // source_and_assets.images.[].extracted_file, which does not match here.
                        if (fullPath == "source_and_assets.images.extracted_file" &&
                            reader.TokenType == JsonTokenType.String &&
                            string.IsNullOrWhiteSpace(imageSource))
                        {
                            // This path is taken only while imageSource is still blank after the
                            // document pass.
                            imageSource = reader.GetString();
                        }
                        else if (reader.TokenType == JsonTokenType.String)
                        {
                            // Only string values count, so numbers, booleans and nulls at these
                            // paths are ignored. Each lithostratigraphy field accepts either a
                            // plain string or an object with a Label string, and whichever appears
                            // later in the file wins.
                            if (fullPath == "taxonomy_and_identification.scientific_classification.species") fSpecies = reader.GetString();
                            else if (fullPath == "taxonomy_and_identification.scientific_classification.genus") fGenus = reader.GetString();
                            else if (fullPath == "taxonomy_and_identification.scientific_classification.family") fFamily = reader.GetString();
                            else if (fullPath == "taxonomy_and_identification.scientific_classification.order") fOrder = reader.GetString();
                            else if (fullPath == "taxonomy_and_identification.scientific_classification.class") fClass = reader.GetString();
                            else if (fullPath == "taxonomy_and_identification.scientific_classification.phylum") fPhylum = reader.GetString();

                            else if (fullPath == "geology_and_context.lithostratigraphy.formation.Label") sFormation = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.formation") sFormation = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.group.Label") sGroup = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.group") sGroup = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.region.Label") sRegion = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.region") sRegion = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.locality.Label") sLocality = reader.GetString();
                            else if (fullPath == "geology_and_context.lithostratigraphy.locality") sLocality = reader.GetString();

                            else if (fullPath == "record_identity.designation") designation = reader.GetString();
                            else if (fullPath == "record_identity.summary_display_label_short") summaryShort = reader.GetString();
                            else if (fullPath == "record_identity.record_title") titleFallback = reader.GetString();
                        }
                    }
                    else if ((reader.TokenType == JsonTokenType.StartObject ||
                              reader.TokenType == JsonTokenType.StartArray) && stack.Count > 0)
                    {
                        // A container inside an array has no property name; a placeholder keeps
                        // its matching end from popping an outer name.
                        stack.Add("[]");
                    }
                    else if (reader.TokenType == JsonTokenType.EndObject ||
                             reader.TokenType == JsonTokenType.EndArray)
                    {
                        // This pops the name pushed for the closing container. The root container
                        // is never pushed, and the Count check keeps its end from popping an empty
                        // stack.
                        if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    }
                }

                // A record with no image gets no tile, so it is dropped.
                if (string.IsNullOrWhiteSpace(imageSource)) return null;

                // A record whose image reference cannot be resolved is dropped as well.
                if (!TryResolveImagePath(jsonPath, imageSource, out var resolvedImage)) return null;

                string label;
                // tmpIsFormations receives the form's _isInModeSites flag and chooses between the
                // stratigraphic caption and the taxonomic caption.
                if (tmpIsFormations)
                {
                    var fFormation = TrimOrEmpty(sFormation);
                    var fGroup = TrimOrEmpty(sGroup);
                    var fRegion = TrimOrEmpty(sRegion);
                    var fLocality = TrimOrEmpty(sLocality);
                    var fDes = TrimOrEmpty(designation);
                    var fSum = TrimOrEmpty(summaryShort);
                    var fTitle = TrimOrEmpty(titleFallback);

                    // The first non-empty value after trimming wins: formation, group, region,
                    // locality, then designation, short summary and title. For example, a blank
                    // formation and a group of " Upper Beds " give "Upper Beds".
                    label = !String.IsNullOrEmpty(fFormation) ? fFormation
                          : !String.IsNullOrEmpty(fGroup) ? fGroup
                          : !String.IsNullOrEmpty(fRegion) ? fRegion
                          : !String.IsNullOrEmpty(fLocality) ? fLocality
                          : !String.IsNullOrEmpty(fDes) ? fDes
                          : !String.IsNullOrEmpty(fSum) ? fSum
                          : !String.IsNullOrEmpty(fTitle) ? fTitle
                          : "(formation?)";
                }
                else
                {
                    var tSpecies = TrimOrEmpty(fSpecies);
                    var tGenus = TrimOrEmpty(fGenus);
                    var tFamily = TrimOrEmpty(fFamily);
                    var tOrder = TrimOrEmpty(fOrder);
                    var tClass = TrimOrEmpty(fClass);
                    var tPhylum = TrimOrEmpty(fPhylum);

                    // The lowest available rank wins: species, then genus and so on up to phylum.
                    // For example, a blank species and genus with family "Ammonitidae" give
                    // "Ammonitidae".
                    label = !String.IsNullOrEmpty(tSpecies) ? tSpecies
                          : !String.IsNullOrEmpty(tGenus) ? tGenus
                          : !String.IsNullOrEmpty(tFamily) ? tFamily
                          : !String.IsNullOrEmpty(tOrder) ? tOrder
                          : !String.IsNullOrEmpty(tClass) ? tClass
                          : !String.IsNullOrEmpty(tPhylum) ? tPhylum
                          : "(taxon?)";
                }

                return new CatalogRecord { JsonPath = jsonPath, ImagePath = resolvedImage, Label = label, ParentLabel = "" };
            }

            /// <summary>
            /// This resolves a source reference to an existing file. If the resolver returns a
            /// file, its absolute path is used; if it returns a folder, its alphabetically first
            /// supported image is used. Anything else, including any exception, gives false with an
            /// empty path.
            /// </summary>
            private static bool TryResolveImagePath(string jsonPath, string source, out string resolvedPath)
            {
                resolvedPath = string.Empty;
                if (string.IsNullOrWhiteSpace(source)) return false;

                try
                {
                    var sharedDir = Path.GetDirectoryName(jsonPath);
                    // The JSON file's own folder and the collection's images and data folders are
                    // passed to the resolver along with the source.
                    var repairedPath = global::DataQualityForms.ImageFolderResolver.ResolveFilePath(source, null, new[] { sharedDir, CalteMex.Collections.CollectionDataPathProvider.ImagesFolder, CalteMex.Collections.CollectionDataPathProvider.DataFolder });
                    if (string.IsNullOrWhiteSpace(repairedPath)) return false;

                    // GetFullPath makes a relative result absolute against the process working
                    // directory.
                    var fullPath = Path.GetFullPath(repairedPath);
                    if (File.Exists(fullPath)) { resolvedPath = fullPath; return true; }

                    if (!Directory.Exists(fullPath)) return false;

                    // Sorting names case-insensitively picks a stable first image; for example,
                    // a.PNG comes before B.jpg.
                    var firstImage = Directory
                        .EnumerateFiles(fullPath, "*", SearchOption.TopDirectoryOnly)
                        .Where(IsSupportedImageFile)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(firstImage) && File.Exists(firstImage))
                    { resolvedPath = firstImage; return true; }
                }
                catch { }

                return false;
            }

            /// <summary>
            /// The test checks the extension only, ignoring case; a file with no extension returns
            /// false.
            /// </summary>
            private static bool IsSupportedImageFile(string path)
            {
                var ext = Path.GetExtension(path);
                return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".tif", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The open container names and the leaf are joined with dots; for example,
            /// [record_identity] with designation gives record_identity.designation. An empty stack
            /// returns the leaf alone.
            /// </summary>
            private static string BuildPath(List<string> stack, string leaf)
            {
                if (stack.Count == 0) return leaf;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < stack.Count; i++)
                {
                    if (i > 0) sb.Append('.');
                    sb.Append(stack[i]);
                }
                sb.Append('.');
                sb.Append(leaf);
                return sb.ToString();
            }

            /// <summary>
            /// The image is looked up in source_and_assets.images. An object is read directly; in
            /// an array, the first element with is_default true wins, otherwise the first with a
            /// usable path. Parse errors propagate to ScanFolder, which skips the file.
            /// </summary>
            private static string? TryReadExtractedImageFast(byte[] jsonBytes)
            {
                using var doc = JsonDocument.Parse(jsonBytes);
                var root = doc.RootElement;
                if (!root.TryGetProperty("source_and_assets", out var src) ||
                    src.ValueKind != JsonValueKind.Object ||
                    !src.TryGetProperty("images", out var images))
                { return null; }

                if (images.ValueKind == JsonValueKind.Object) return ReadImageSourcePath(images);
                if (images.ValueKind != JsonValueKind.Array) return null;

                string? fallback = null;
                foreach (var item in images.EnumerateArray())
                {
                    var imagePath = ReadImageSourcePath(item);
                    if (string.IsNullOrWhiteSpace(imagePath)) continue;
                    if (fallback == null) fallback = imagePath;
                    // For example, [{"path":"a"},{"extracted_file":"b","is_default":true}] returns
                    // "b"; without the is_default flag it returns "a".
                    if (item.TryGetProperty("is_default", out var isDefault) && isDefault.ValueKind == JsonValueKind.True)
                        return imagePath;
                }
                return fallback;
            }

            /// <summary>
            /// This returns the first non-blank string among extracted_file, original_file and
            /// path, in that order; an element that is not an object gives null.
            /// </summary>
            internal static string? ReadImageSourcePath(JsonElement element)
            {
                if (element.ValueKind != JsonValueKind.Object) return null;
                foreach (var key in new[] { "extracted_file", "original_file", "path" })
                {
                    if (element.TryGetProperty(key, out var v) &&
                        v.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(v.GetString()))
                    { return v.GetString(); }
                }
                return null;
            }

            /// <summary>
            /// Null and whitespace-only strings both become empty, so the caption chains treat them
            /// alike.
            /// </summary>
            internal static string TrimOrEmpty(string? s)
                => string.IsNullOrWhiteSpace(s) ? "" : s.Trim();
        }

        // ---------- Canvas control ----------

        [ToolboxItem(false)]
        [DesignerCategory("Code")]
        private sealed class MosaicCanvas : Control
        {
            /// <summary>
            /// The item list is guarded by _itemsLock and the thumbnail cache has its own lock. The
            /// slot fields change only in Resize, SetItems, Reset and timer ticks, all on the UI
            /// thread.
            /// </summary>
            private readonly int _defaultRows;
            private readonly int _defaultCols;
            private readonly int _tileMinPx;
            private readonly bool _useCover;

            private readonly int _maxConcurrentLoads;
            private readonly int _maxThumbCacheItems;

            /// <summary>
            /// A single Windows Forms timer drives ReplaceOne, and it ticks on the UI thread.
            /// </summary>
            private readonly System.Windows.Forms.Timer _replaceTimer;
            private readonly int _replaceIntervalMs;

            public Action<string>? OpenRecordPath;

            // ── Shared Font cache ──────────────────────────────────────────
            private static readonly Font _labelFont =
                new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel);

            private readonly object _itemsLock = new();
            /// <summary>
            /// SetItems replaces the whole list under the lock, and readers go through ItemCount
            /// and GetItem.
            /// </summary>
            private List<CatalogRecord> _items = new();

            /// <summary>
            /// RecalcGrid sets the current grid and tile size. Tile sides are integer quotients, so
            /// the leftover pixels go to the last row and column (see GetTileRect).
            /// </summary>
            private int _rows = 1;
            private int _cols = 1;
            private int _tileW = 100;
            private int _tileH = 100;

            /// <summary>
            /// This is the number of filled slots: the grid size or the item count, whichever is
            /// smaller.
            /// </summary>
            private int _slotCount = 0;
            /// <summary>
            /// This maps each slot, 0 to _slotCount - 1 in row-major order, to an item index.
            /// </summary>
            private int[] _slotItemIndex = Array.Empty<int>();
            /// <summary>
            /// These are the item indexes currently on screen. The set is kept in step with
            /// _slotItemIndex so ReplaceOne can pick a hidden item.
            /// </summary>
            private readonly HashSet<int> _visibleItemIndexes = new();

            /// <summary>
            /// These are the image paths with a load under way, compared case-insensitively, so
            /// repeated paints of one tile start only one load.
            /// </summary>
            private readonly ConcurrentDictionary<string, byte> _inFlight =
                new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// This token source cancels thumbnail loads. Together with _sem and _cache, it is
            /// replaced by SetItems and torn down by Reset.
            /// </summary>
            private CancellationTokenSource? _cts;
            private SemaphoreSlim? _sem;
            private ThumbnailLruCache _cache;

            public bool StripParenthesesInLabel = true;
            public MosaicCanvas(
                int defaultRows,
                int defaultCols,
                int tileMinPx,
                bool useCover,
                int replaceIntervalMs,
                int maxConcurrentLoads,
                int maxThumbCacheItems)
            {
                // The constructor enforces at least one row and one column, tiles of at least 64
                // px, at least 250 ms between swaps, at least one concurrent load and at least 32
                // cache entries.
                _defaultRows = Math.Max(1, defaultRows);
                _defaultCols = Math.Max(1, defaultCols);
                _tileMinPx = Math.Max(64, tileMinPx);
                _useCover = useCover;

                _replaceIntervalMs = Math.Max(250, replaceIntervalMs);
                _maxConcurrentLoads = Math.Max(1, maxConcurrentLoads);
                _maxThumbCacheItems = Math.Max(32, maxThumbCacheItems);

                // Double buffering avoids flicker when single tiles are repainted.
                DoubleBuffered = true;

                _cache = new ThumbnailLruCache(_maxThumbCacheItems);

                // A resize rebuilds the grid, re-rolls which items are shown and repaints the
                // whole control.
                Resize += (_, _) => { RecalcGrid(); Invalidate(); };
                MouseDoubleClick += OnMouseDoubleClick;

                // Timer constructed ONCE; Stop()+Start() on each set — NOT destroyed/recreated.
                _replaceTimer = new System.Windows.Forms.Timer();
                _replaceTimer.Interval = _replaceIntervalMs;
                _replaceTimer.Tick += (_, _) => ReplaceOne();
            }

            /// <summary>
            /// Reset stops swapping, cancels outstanding loads, disposes the semaphore and every
            /// cached thumbnail, and forgets the slot assignments. The item list itself is kept.
            /// </summary>
            public void Reset()
            {
                _replaceTimer.Stop();

                try { _cts?.Cancel(); } catch { }
                _cts?.Dispose(); _cts = null;
                _sem?.Dispose(); _sem = null;

                _inFlight.Clear();
                _cache.Clear();

                _slotItemIndex = Array.Empty<int>();
                _visibleItemIndexes.Clear();
                _slotCount = 0;
            }

            /// <summary>
            /// This installs a new item list (a null list counts as empty) and rebuilds the load
            /// state before laying out the grid.
            /// </summary>
            public void SetItems(List<CatalogRecord> items)
            {
                lock (_itemsLock)
                    _items = items ?? new List<CatalogRecord>();

                // Reset runs after the list swap so the old loads are cancelled before any new
                // ones can start.
                Reset();

                _cts = new CancellationTokenSource();
                _sem = new SemaphoreSlim(_maxConcurrentLoads, _maxConcurrentLoads);
                // A fresh cache replaces the one Reset has just emptied.
                _cache = new ThumbnailLruCache(_maxThumbCacheItems);

                RecalcGrid();
                Invalidate();

                if (ItemCount() > _slotCount && _slotCount > 0)
                    _replaceTimer.Start();  // Start() just arms the already-created timer.
            }

            /// <summary>
            /// The count is read under the lock because SetItems can swap the list reference.
            /// </summary>
            private int ItemCount() { lock (_itemsLock) return _items.Count; }

            // ---------- Grid math ----------

            private void RecalcGrid()
            {
                int n = ItemCount();
                // Sizes below 200 px are treated as 200, so a tiny or minimized control still
                // yields a grid.
                int w = Math.Max(200, ClientSize.Width);
                int h = Math.Max(200, ClientSize.Height);

                if (n <= 0)
                {
                    _rows = 1; _cols = 1;
                    _tileW = w; _tileH = h;
                    _slotCount = 0;
                    _slotItemIndex = Array.Empty<int>();
                    _visibleItemIndexes.Clear();
                    return;
                }

                // Portrait default (6×3).
                var (r, c) = ChooseGrid(w, h, n);
                _rows = r; _cols = c;

                _tileW = Math.Max(1, w / _cols);
                _tileH = Math.Max(1, h / _rows);

                int slots = _rows * _cols;
                // For example, a 3×6 grid with 100 items gives 18 slots, while with 4 items
                // ChooseGrid picks a grid of at least 4 cells and _slotCount is 4.
                _slotCount = Math.Min(slots, n);

                var rng = new Random(); // local per-call rng — not a shared instance.

                _slotItemIndex = new int[_slotCount];
                _visibleItemIndexes.Clear();

                // When there are few items, each item takes the slot with its own index, in list
                // order.
                if (n <= _slotCount)
                {
                    for (int i = 0; i < n; i++)
                    {
                        _slotItemIndex[i] = i;
                        _visibleItemIndexes.Add(i);
                    }
                }
                else
                {
                    // When items outnumber slots, each slot gets a random item not yet shown. A
                    // collision is redrawn up to 5000 times per slot, after which the last draw is
                    // kept.
                    for (int t = 0; t < _slotCount; t++)
                    {
                        int idx = rng.Next(n);
                        int guard = 0;
                        while (_visibleItemIndexes.Contains(idx) && guard++ < 5000)
                            idx = rng.Next(n);

                        _slotItemIndex[t] = idx;
                        _visibleItemIndexes.Add(idx);
                    }
                }

                // The timer runs only when some items are off screen; otherwise there is nothing
                // to swap in.
                bool needStart = n > _slotCount && _slotCount > 0;
                if (needStart)
                    _replaceTimer.Start();
                else
                    _replaceTimer.Stop();
            }

            /// <summary>
            /// The grid stays within the default maximums. When all items fit, the grid with the
            /// largest short tile side and enough cells wins, with fewer cells breaking ties.
            /// Otherwise the grid with the most cells whose tiles keep at least _tileMinPx on the
            /// short side wins, falling back to the largest tile when none qualifies.
            /// </summary>
            private (int rows, int cols) ChooseGrid(int w, int h, int itemCount)
            {
                int maxRows = _defaultRows;
                int maxCols = _defaultCols;

                int bestRows = 1;
                int bestCols = 1;
                int bestMinDim = 0;
                int bestSlots = 1;

                if (itemCount <= maxRows * maxCols)
                {
                    int bestScore = -1;

                    for (int r = 1; r <= maxRows; r++)
                    {
                        for (int c = 1; c <= maxCols; c++)
                        {
                            if (r * c >= itemCount)
                            {
                                int tw = w / c, th = h / r;
                                int minDim = Math.Min(tw, th);
                                // The minDim term dominates, and r*c only separates grids with
                                // equal tile size. For example, at 1920×1080 with 4 items, 2×2
                                // gives 540 (score 539996), 2×3 also 540 (539994) and 1×4 gives
                                // 480, so 2×2 wins.
                                int score = minDim * 1000 - r * c;

                                if (score > bestScore)
                                {
                                    bestScore = score;
                                    bestRows = r;
                                    bestCols = c;
                                }
                            }
                        }
                    }

                    return (bestRows, bestCols);
                }

                for (int r = 1; r <= maxRows; r++)
                {
                    for (int c = 1; c <= maxCols; c++)
                    {
                        int tw = w / c;
                        int th = h / r;
                        int minDim = Math.Min(tw, th);
                        int slots = r * c;

                        if (minDim >= _tileMinPx)
                        {
                            // For example, at 1920×1080 with 100 items, 3×6 gives 320×360 tiles
                            // with a short side of 320 ≥ 320, so its 18 slots win; no seventh
                            // column is tried because maxCols is 6.
                            if (slots > bestSlots || (slots == bestSlots && minDim > bestMinDim))
                            {
                                bestSlots = slots;
                                bestMinDim = minDim;
                                bestRows = r;
                                bestCols = c;
                            }
                        }
                    }
                }

                // bestMinDim stays 0 only when no grid reaches _tileMinPx. The fallback then
                // maximizes the short side, which the 1×1 grid, tried first, always wins.
                if (bestMinDim == 0)
                {
                    int bestFallbackScore = -1;

                    for (int r = 1; r <= maxRows; r++)
                    {
                        for (int c = 1; c <= maxCols; c++)
                        {
                            int minDim = Math.Min(w / c, h / r);
                            if (minDim > bestFallbackScore)
                            {
                                bestFallbackScore = minDim;
                                bestRows = r;
                                bestCols = c;
                            }
                        }
                    }
                }

                return (bestRows, bestCols);
            }

            // ---------- Replace: ONLY updates one slot's item value. Zero grid/timer changes ----------

            private void ReplaceOne()
            {
                // Ticks that arrive after disposal do nothing.
                if (IsDisposed) return;

                int n = ItemCount();
                if (n <= 0) return;

                if (_slotCount <= 0) return;
                // When every item is already shown, there is nothing to swap in.
                if (n <= _slotCount) return;

                // Any item NOT currently displayed becomes eligible
                var rng = new Random();
                // One random slot receives one random item not on screen, with up to 8000 redraws
                // on collision.
                int slotIdx = rng.Next(_slotCount);

                int newIdx = rng.Next(n);
                int guard = 0;
                while (_visibleItemIndexes.Contains(newIdx) && guard++ < 8000)
                    newIdx = rng.Next(n);

                int oldIdx = _slotItemIndex[slotIdx];
                // This case arises only when the redraws ran out on the slot's own item, and the
                // tick then changes nothing.
                if (newIdx == oldIdx)
                    return;

                _slotItemIndex[slotIdx] = newIdx;
                // The set and the slot array are updated together so the next tick knows which
                // items are shown.
                _visibleItemIndexes.Remove(oldIdx);
                _visibleItemIndexes.Add(newIdx);

                var rect = GetTileRect(slotIdx);
                // Only the changed tile repaints. OnPaint would also request a missing thumbnail,
                // but _inFlight keeps that to one load per path.
                Invalidate(rect);

                var item = GetItem(newIdx);
                if (item != null && !string.IsNullOrWhiteSpace(item.ImagePath))
                    _ = LoadAndInvalidateAsync(item.ImagePath, rect);
            }

            /// <summary>
            /// Slots map to rectangles in row-major order, and the last column and row stretch to
            /// the control's edge. For example, a width of 1925 with 6 columns gives _tileW 320, so
            /// the sixth tile starts at 1600 with a width of 325.
            /// </summary>
            private Rectangle GetTileRect(int tileIndex)
            {
                int r = tileIndex / _cols;
                int c = tileIndex % _cols;

                int x = c * _tileW;
                int y = r * _tileH;

                int w = (c == _cols - 1) ? (ClientSize.Width - x) : _tileW;
                int hh = (r == _rows - 1) ? (ClientSize.Height - y) : _tileH;

                // These clamps keep invalidation and drawing from receiving empty or negative
                // sizes.
                if (w < 1) w = 1;
                if (hh < 1) hh = 1;

                return new Rectangle(x, y, w, hh);
            }

            /// <summary>
            /// The read is bounds-checked under the lock, so an index from an older list returns
            /// null instead of throwing.
            /// </summary>
            private CatalogRecord? GetItem(int itemIndex)
            {
                lock (_itemsLock)
                {
                    if (itemIndex < 0 || itemIndex >= _items.Count) return null;
                    return _items[itemIndex];
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                // Every paint clears to black, so empty cells and the bars of contain mode stay
                // black.
                e.Graphics.Clear(Color.Black);
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                if (ItemCount() <= 0 || _slotCount <= 0) return;

                for (int t = 0; t < _slotCount; t++)
                {
                    int itemIdx = _slotItemIndex[t];
                    var item = GetItem(itemIdx);
                    if (item == null) continue;

                    var rect = GetTileRect(t);

                    // A cached thumbnail is drawn at once. A miss starts a background load and
                    // leaves the tile black, still with its caption, until the load invalidates
                    // it.
                    if (!string.IsNullOrWhiteSpace(item.ImagePath) &&
                        _cache.TryGet(item.ImagePath, out var img) && img != null)
                    {
                        if (_useCover) DrawCover(e.Graphics, img, rect);
                        else DrawContain(e.Graphics, img, rect);
                    }
                    else if (!string.IsNullOrWhiteSpace(item.ImagePath))
                    {
                        // The load targets this tile's rectangle, so the thumbnail is rendered at
                        // tile size.
                        _ = LoadAndInvalidateAsync(item.ImagePath, rect);
                    }

                    // Captions are drawn on every slot, whether or not its image has loaded.
                    var caption = item.Label ?? "";

                    if (StripParenthesesInLabel)
                        caption = StripParenthetical(caption);

                    DrawLabel(e.Graphics, rect, caption);
                }
            }
            /// <summary>
            /// Text inside parentheses is removed, nested parentheses included; then double spaces
            /// collapse and spaces, - , ; and : are trimmed from the ends. For example, "Ammonite
            /// (cast) -" gives "Ammonite". A stray ")" is dropped, and an unclosed "(" hides the
            /// rest of the text.
            /// </summary>
            private static string StripParenthetical(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return "";

                var sb = new System.Text.StringBuilder(value.Length);
                int depth = 0;
                foreach (var ch in value)
                {
                    if (ch == '(') depth++;
                    else if (ch == ')') { if (depth > 0) depth--; }
                    else if (depth == 0) sb.Append(ch);
                }

                string cleaned = sb.ToString().Trim();
                while (cleaned.Contains("  ", StringComparison.Ordinal))
                    cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
                cleaned = cleaned.Trim(' ', '-', ',', ';', ':');
                return cleaned;
            }

            /// <summary>
            /// This loads one thumbnail and repaints the given rectangle once it is cached.
            /// _inFlight lets only one load per path run at a time, and the semaphore caps loads at
            /// _maxConcurrentLoads. Every failure, cancellation by Reset included, ends silently
            /// and still frees the path.
            /// </summary>
            private async Task LoadAndInvalidateAsync(string imagePath, Rectangle invalidateRect)
            {
                if (string.IsNullOrWhiteSpace(imagePath)) return;
                if (!_inFlight.TryAdd(imagePath, 0)) return;

                try
                {
                    // The token and semaphore are read once, so a Reset during the wait does not
                    // swap them under this call; without a token source the wait cannot be
                    // cancelled.
                    var token = _cts?.Token ?? CancellationToken.None;

                    var slim = _sem;
                    if (slim != null)
                        await slim.WaitAsync(token);

                    try
                    {
                        // Another load may have cached this path while this one waited.
                        if (_cache.TryGet(imagePath, out _)) return;

                        // The bitmap is rendered at the tile's size, at least 64 px per side. The
                        // cache keys by path only, so after a resize OnPaint scales the old bitmap
                        // to the new tile.
                        int w = Math.Max(64, invalidateRect.Width);
                        int h = Math.Max(64, invalidateRect.Height);

                        var bmp = await Task.Run(() => LoadBitmapFitted(imagePath, w, h, _useCover, token), token);

                        if (bmp != null)
                        {
                            _cache.Add(imagePath, bmp);

                            // BeginInvoke needs a window handle and a disposed control must not be
                            // invalidated, so both are checked before the repaint is queued to the
                            // UI thread.
                            if (!IsDisposed && IsHandleCreated)
                                BeginInvoke(new Action(() => Invalidate(invalidateRect)));
                        }
                    }
                    finally
                    {
                        // The permit is released in finally so a failed decode does not use it up.
                        if (slim != null)
                            slim.Release();
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
                finally
                {
                    // The path is freed even on failure, so a later paint can try it again.
                    _inFlight.TryRemove(imagePath, out _);
                }
            }

            /// <summary>
            /// This runs on the thread pool. A folder path is replaced by its first image in name
            /// order, and a missing file or a folder with no images gives null. The image is drawn
            /// onto a new black bitmap of the target size with the same cover or contain fit as
            /// painting, and the caller owns that bitmap.
            /// </summary>
            private static Bitmap? LoadBitmapFitted(string pathOrFolder, int targetW, int targetH, bool useCover, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();

                string path = pathOrFolder;

                if (!File.Exists(path))
                {
                    if (Directory.Exists(path))
                    {
                        var first = Directory
                            .EnumerateFiles(path)
                            .Where(p =>
                            {
                                var ext = Path.GetExtension(p).ToLowerInvariant();
                                return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff";
                            })
                            .OrderBy(p => p)
                            .FirstOrDefault();

                        if (string.IsNullOrWhiteSpace(first) || !File.Exists(first))
                            return null;

                        path = first;
                    }
                    else
                    {
                        return null;
                    }
                }

                // ReadWrite sharing lets the file open while another process is writing it. The
                // stream stays open until drawing finishes, which Image.FromStream requires.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var loaded = Image.FromStream(fs);

                // This check follows the decode, the slowest step, so a cancelled load skips
                // drawing.
                token.ThrowIfCancellationRequested();

                var bmp = new Bitmap(targetW, targetH);
                using var g = Graphics.FromImage(bmp);

                g.Clear(Color.Black);

                var rect = new Rectangle(0, 0, targetW, targetH);
                if (useCover) DrawCover(g, loaded, rect);
                else DrawContain(g, loaded, rect);

                return bmp;
            }

            /// <summary>
            /// Contain scales the image to fit entirely and centres it. For example, 4000×3000 into
            /// 320×360 uses min(0.08, 0.12) = 0.08, giving 320×240 placed 60 px down.
            /// </summary>
            private static void DrawContain(Graphics g, Image img, Rectangle rect)
            {
                int ow = img.Width, oh = img.Height;
                if (ow <= 0 || oh <= 0) return;

                float scale = Math.Min((float)rect.Width / ow, (float)rect.Height / oh);
                int dw = (int)(ow * scale);
                int dh = (int)(oh * scale);

                int dx = rect.X + (rect.Width - dw) / 2;
                int dy = rect.Y + (rect.Height - dh) / 2;

                g.DrawImage(img, new Rectangle(dx, dy, dw, dh));
            }

            /// <summary>
            /// Cover scales the image to fill the tile, centres it and clips the overflow. For
            /// example, 4000×3000 into 320×360 uses max(0.08, 0.12) = 0.12, giving 480×360 placed
            /// at x −80, so 80 px are cut from each side.
            /// </summary>
            private static void DrawCover(Graphics g, Image img, Rectangle rect)
            {
                int ow = img.Width, oh = img.Height;
                if (ow <= 0 || oh <= 0) return;

                float scale = Math.Max((float)rect.Width / ow, (float)rect.Height / oh);
                int dw = (int)(ow * scale);
                int dh = (int)(oh * scale);

                int dx = rect.X + (rect.Width - dw) / 2;
                int dy = rect.Y + (rect.Height - dh) / 2;

                // The previous clip is restored so later tiles and captions are not clipped to
                // this tile.
                var old = g.Clip;
                g.SetClip(rect);
                g.DrawImage(img, new Rectangle(dx, dy, dw, dh));
                g.Clip = old;
            }

            /// <summary>
            /// The caption is drawn in the tile's bottom-left corner over a translucent box, with a
            /// dark copy offset by 2 px as a shadow under the white text.
            /// </summary>
            private static void DrawLabel(Graphics g, Rectangle rect, string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;

                int pad = 14;

                // Captions over 60 characters keep their first 60 and gain an ellipsis.
                if (text.Length > 60)
                    text = text.Substring(0, 60) + "…";

                var size = g.MeasureString(text, _labelFont);
                int x = rect.Left + pad;
                int y = rect.Bottom - pad - (int)size.Height;

                // The box never exceeds the tile width less both paddings, and tiles too narrow
                // for a 20 px box get no caption.
                int boxW = Math.Min(rect.Width - pad * 2, (int)size.Width + 20);
                if (boxW < 20) return;

                var box = new Rectangle(x - 10, y - 6, boxW, (int)size.Height + 12);
                using (var bg = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                    g.FillRectangle(bg, box);

                using (var shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0)))
                    g.DrawString(text, _labelFont, shadow, x + 2, y + 2);

                using (var fore = new SolidBrush(Color.White))
                    g.DrawString(text, _labelFont, fore, x, y);
            }

            // ---------- Mouse ----------

            private void OnMouseDoubleClick(object? sender, MouseEventArgs e)
            {
                // Without a handler or any slots, a double-click does nothing.
                if (OpenRecordPath == null) return;
                if (_slotCount <= 0) return;

                // The pointer maps to a tile by integer division. The result is clamped so the
                // leftover pixels of the stretched last column and row map to that column and row.
                int tx = Math.Clamp(e.X / Math.Max(1, _tileW), 0, _cols - 1);
                int ty = Math.Clamp(e.Y / Math.Max(1, _tileH), 0, _rows - 1);
                int tile = ty * _cols + tx;

                // Cells at or beyond _slotCount are empty when there are fewer items than cells.
                if (tile < 0 || tile >= _slotCount) return;

                int itemIdx = _slotItemIndex[tile];
                var item = GetItem(itemIdx);
                if (item == null) return;

                // The topmost gallery closes before the record opens, so the record window and any
                // message it shows are not hidden behind it.
                FindForm()?.Close();
                if (!string.IsNullOrWhiteSpace(item.JsonPath))
                    OpenRecordPath?.Invoke(item.JsonPath);
            }
        }

        // ============================================================
        // THREAD-SAFE THUMB CACHE (LRU)
        // ============================================================

        private sealed class ThumbnailLruCache
        {
            /// <summary>
            /// A dictionary gives lookup by path and a linked list orders entries most recent
            /// first. Both always hold the same nodes, every access takes _lock, and capacity is at
            /// least 16.
            /// </summary>
            private readonly int _capacity;
            private readonly Dictionary<string, LinkedListNode<(string key, Image img)>> _map;
            private readonly LinkedList<(string key, Image img)> _lru;
            private readonly object _lock = new();

            public ThumbnailLruCache(int capacity)
            {
                _capacity = Math.Max(16, capacity);
                _map = new Dictionary<string, LinkedListNode<(string, Image)>>(StringComparer.OrdinalIgnoreCase);
                _lru = new LinkedList<(string, Image)>();
            }

            /// <summary>
            /// A hit moves the entry to the front, marking it most recently used. The returned
            /// image stays owned by the cache and is disposed if it is later evicted or cleared.
            /// </summary>
            public bool TryGet(string key, out Image? img)
            {
                lock (_lock)
                {
                    if (_map.TryGetValue(key, out var node))
                    {
                        _lru.Remove(node);
                        _lru.AddFirst(node);
                        img = node.Value.img;
                        return true;
                    }
                    img = null;
                    return false;
                }
            }

            /// <summary>
            /// The cache takes ownership of img, and any existing entry for the key is disposed and
            /// replaced. Entries are then dropped from the least recently used end, each disposed,
            /// until the count fits the capacity. For example, at a capacity of 32 with 32 entries,
            /// adding a 33rd disposes the entry left untouched longest.
            /// </summary>
            public void Add(string key, Image img)
            {
                lock (_lock)
                {
                    if (_map.TryGetValue(key, out var existing))
                    {
                        _lru.Remove(existing);
                        try { existing.Value.img.Dispose(); } catch { }
                        _map.Remove(key);
                    }

                    var node = new LinkedListNode<(string, Image)>((key, img));
                    _lru.AddFirst(node);
                    _map[key] = node;

                    while (_map.Count > _capacity)
                    {
                        var last = _lru.Last;
                        if (last == null) return;
                        _lru.RemoveLast();
                        _map.Remove(last.Value.key);
                        try { last.Value.img.Dispose(); } catch { }
                    }
                }
            }

            /// <summary>
            /// Every cached image is disposed and both structures are emptied, so any image
            /// obtained earlier from TryGet can no longer be used.
            /// </summary>
            public void Clear()
            {
                lock (_lock)
                {
                    foreach (var kv in _map)
                        try { kv.Value.Value.img.Dispose(); } catch { }

                    _map.Clear();
                    _lru.Clear();
                }
            }
        }
    }
}

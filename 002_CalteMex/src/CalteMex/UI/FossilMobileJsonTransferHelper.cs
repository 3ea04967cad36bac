/*
 * Prepares fossil collection JSON records for transfer to a mobile app and supplies the desktop
 * pieces around that transfer. The static helper reads each file through PortableFilePathService,
 * so stored paths are resolved for runtime use before parsing and normalized back before any
 * write. It makes sure record_identity carries a non-empty unique_id and a geology_profile. From
 * there it either builds a preview item or writes a filtered copy that holds the fixed identity
 * sections plus the subsections chosen in FossilMobileExportSectionOptions, redacted by the
 * sharing policy. The preview item lazily owns a thumbnail until disposed, and the selection
 * dialog edits a copy of the options that it replaces only when Continue is pressed.
 */
using App.Dialogs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Privacy;

namespace CalteMex.UI
{
    /// <summary>
    /// CalteMex desktop layer for Fossils Mobile transfer.
    ///
    /// Responsibilities:
    /// - guarantee unique_id in each collection JSON before transfer/export
    /// - extract preview metadata from the active JSON structure
    /// - create a selected-section, portable-path transfer copy
    ///
    /// Important:
    /// The transfer copy keeps the original specimen unique_id, taxonomy,
    /// provenance and selected description sections intact.
    /// </summary>
    public static class FossilMobileJsonTransferHelper
    {
        /// <summary>
        /// Loads, completes and rewrites the file in place. It returns the existing id, or a newly
        /// generated one that is now saved, so later loads see the same value.
        /// </summary>
        public static Guid EnsureUniqueIdInJsonFile(string jsonFilePath)
        {
            if (string.IsNullOrWhiteSpace(jsonFilePath))
                throw new ArgumentException("The JSON file path is required.", nameof(jsonFilePath));

            if (!File.Exists(jsonFilePath))
                throw new FileNotFoundException("The JSON file was not found.", jsonFilePath);

            // LoadJsonObject resolves portable paths to runtime form and rejects any root that is
            // not a JSON object.
            JsonObject root = LoadJsonObject(jsonFilePath);
            Guid id = EnsureUniqueId(root);

            // Paths resolved on load are turned back into their storage form relative to this same
            // file, so the rewrite keeps the on-disk path convention.
            string runtimeSafeJson = PortableFilePathService.NormalizeJsonPathsForStorage(
                root.ToJsonString(WriteOptions),
                jsonFilePath,
                true);

            // The write happens even when the id already existed, because geology_profile may have
            // been added and the output is re-indented.
            File.WriteAllText(jsonFilePath, runtimeSafeJson);
            return id;
        }

        /// <summary>
        /// The id is persisted before anything is read, then the file is loaded again, so the
        /// preview reflects exactly what is now on disk.
        /// </summary>
        public static FossilMobilePreviewItem BuildPreviewItem(string jsonFilePath, string imageFilePath)
        {
            Guid id = EnsureUniqueIdInJsonFile(jsonFilePath);
            JsonObject root = LoadJsonObject(jsonFilePath);

            // GetString returns null for missing, blank or non-string values, so each empty field
            // falls through to the next. Example: inventory_number "" and
            // summary_display_label_short "MX-12" gives "MX-12"; with all three absent,
            // "C:\data\ammonite_03.json" gives "ammonite_03".
            string inventoryOrName =
                GetString(root, "record_identity", "inventory_number") ??
                GetString(root, "record_identity", "summary_display_label_short") ??
                GetString(root, "record_identity", "designation") ??
                Path.GetFileNameWithoutExtension(jsonFilePath);

            string taxon = ExtractTaxon(root, inventoryOrName, jsonFilePath);
            // Sensitivity is judged on the full record, not on a filtered copy.
            bool sensitive = SensitiveLocalityPrivacyService.IsSensitive(root);
            return new FossilMobilePreviewItem(jsonFilePath, imageFilePath, inventoryOrName, taxon, id, sensitive);
        }

        /// <summary>
        /// The id is only ensured in memory and the source file is not rewritten, so a source
        /// without an id gets a different generated id on each call. Callers that need the copy's
        /// id to match the file run EnsureUniqueIdInJsonFile first.
        /// </summary>
        public static string CreateFilteredTransferCopy(
            string jsonFilePath,
            FossilMobileExportSectionOptions selectedSections,
            string? workingFolder = null)
        {
            // Only the options are checked here; a bad path fails inside LoadJsonObject.
            if (selectedSections == null)
                throw new ArgumentNullException(nameof(selectedSections));

            JsonObject source = LoadJsonObject(jsonFilePath);
            EnsureUniqueId(source);

            // The copy starts empty, so any top-level section not named below is dropped from the
            // transfer.
            JsonObject selected = new JsonObject();

            // Required base identity sections for Fossils Mobile.
            CopySectionIfPresent(source, selected, "record_identity");

            // This section carries image ownership/path metadata and is always
            // included; it is not a user-select-only section.
            CopySectionIfPresent(source, selected, "source_and_assets");
            // Taxonomy and provenance are copied whatever the options say.
            CopySectionIfPresent(source, selected, "taxonomy_and_identification");
            CopySectionIfPresent(source, selected, "provenance");

            // Chosen subsections are regrouped under a fresh parent object, so unchosen siblings
            // inside geology_and_context never reach the copy.
            JsonObject geology = new JsonObject();
            if (selectedSections.ObservedLithology)
                CopyNestedSection(source, geology, "geology_and_context", "observed_lithology");

            if (selectedSections.Lithostratigraphy)
                CopyNestedSection(source, geology, "geology_and_context", "lithostratigraphy");

            if (selectedSections.GeologicalAge)
                CopyNestedSection(source, geology, "geology_and_context", "geological_age");

            // One option controls two subsections.
            if (selectedSections.PaleocoordinateAndReferences)
            {
                CopyNestedSection(source, geology, "geology_and_context", "paleocoordinate");
                CopyNestedSection(source, geology, "geology_and_context", "geological_references");
            }

            // The parent is added only if at least one subsection existed in the source. Example:
            // only GeologicalAge is selected and the source has no geological_age, so no
            // geology_and_context key is written.
            if (geology.Count > 0)
                selected["geology_and_context"] = geology;

            JsonObject physical = new JsonObject();
            if (selectedSections.PhysicalDescription)
            {
                // The parent section and one of its subsections share the name
                // physical_description.
                CopyNestedSection(source, physical, "physical_description", "physical_description");
                CopyNestedSection(source, physical, "physical_description", "assemblage_description");
                CopyNestedSection(source, physical, "physical_description", "associated_fossils");
            }

            if (selectedSections.MatrixDescription)
            {
                CopyNestedSection(source, physical, "physical_description", "matrix_description_1");
                CopyNestedSection(source, physical, "physical_description", "matrix_description_2");
            }

            if (physical.Count > 0)
                selected["physical_description"] = physical;

            JsonObject taphonomy = new JsonObject();
            if (selectedSections.Taphonomy)
                CopyNestedSection(source, taphonomy, "taphonomy_and_paleoecology", "taphonomy");

            if (selectedSections.PaleoecologicalInterpretation)
                CopyNestedSection(source, taphonomy, "taphonomy_and_paleoecology", "paleoecological_interpretation");

            if (taphonomy.Count > 0)
                selected["taphonomy_and_paleoecology"] = taphonomy;

            JsonObject conservation = new JsonObject();
            if (selectedSections.ConservationState)
                CopyNestedSection(source, conservation, "conservation_and_storage", "conservation_state");

            if (conservation.Count > 0)
                selected["conservation_and_storage"] = conservation;

            JsonObject admin = new JsonObject();
            if (selectedSections.MuseumExhibitionValue)
                CopyNestedSection(source, admin, "administration_and_value", "museum_exhibition_value");

            if (selectedSections.ScientificValue)
                CopyNestedSection(source, admin, "administration_and_value", "scientific_value");

            if (admin.Count > 0)
                selected["administration_and_value"] = admin;

            // Public exhibit text is copied as a whole top-level section, not through a rebuilt
            // parent.
            if (selectedSections.PublicExhibitText)
                CopySectionIfPresent(source, selected, "public_exhibit");

            // Sensitive localities remain protected, even in explicit transfer packages.
            // The transfer copy is therefore policy-filtered again immediately before export.
            SensitiveLocalityPrivacyService.ApplyPublicSharingPolicy(selected);

            // A null or blank working folder falls back to a CalteMex\FossilsMobileTransfer folder
            // under the user temp path.
            string baseDir = string.IsNullOrWhiteSpace(workingFolder)
                ? Path.Combine(Path.GetTempPath(), "CalteMex", "FossilsMobileTransfer")
                : workingFolder!;

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(baseDir);

            // Example: "ammonite_03.json" becomes "ammonite_03.mobile.json". An existing file of
            // that name is overwritten, and sources with the same base name from different folders
            // map to the same output.
            string outFile = Path.Combine(
                baseDir,
                Path.GetFileNameWithoutExtension(jsonFilePath) + ".mobile.json");

            // Paths are normalized relative to the output file, not the source, so relative paths
            // fit the copy's location.
            string runtimeSafeJson = PortableFilePathService.NormalizeJsonPathsForStorage(
                selected.ToJsonString(WriteOptions),
                outFile,
                true);

            File.WriteAllText(outFile, runtimeSafeJson);
            return outFile;
        }

        /// <summary>
        /// Read-only: no id is added and nothing is written. The fallback label is the file name
        /// rather than the inventory number.
        /// </summary>
        public static string ExtractBestTaxonFromJsonFile(string jsonFilePath)
        {
            JsonObject root = LoadJsonObject(jsonFilePath);
            return ExtractTaxon(root, Path.GetFileNameWithoutExtension(jsonFilePath), jsonFilePath);
        }

        /// <summary>
        /// A missing record_identity, or one that is not an object, is replaced by an empty object
        /// before the id is checked.
        /// </summary>
        private static Guid EnsureUniqueId(JsonObject root)
        {
            JsonObject? identity = root["record_identity"] as JsonObject;
            if (identity == null)
            {
                identity = new JsonObject();
                root["record_identity"] = identity;
            }

            // This runs before the id check, so records that already have an id also gain
            // geology_profile.
            MaterializeGeologyProfileBase(identity);

            // Any format Guid.TryParse accepts is kept as stored. An all-zero GUID counts as
            // missing, and a unique_id that is not a JSON string makes GetValue throw instead of
            // regenerating.
            if (Guid.TryParse(identity["unique_id"]?.GetValue<string>(), out Guid existing) &&
                existing != Guid.Empty)
            {
                return existing;
            }

            Guid generated = Guid.NewGuid();
            // New ids are written in the hyphenated 36-character form.
            identity["unique_id"] = generated.ToString();

            return generated;
        }


        /// <summary>
        /// This acts only when geology_profile is missing or blank. dropdown_profile may be a plain
        /// string or a dropdown object with a label. Example: "\"Profiles\\Jurassic.json\"" is
        /// trimmed of spaces and quotes and stored as "Jurassic".
        /// </summary>
        private static void MaterializeGeologyProfileBase(JsonObject identity)
        {
            string? existingBase = GetString(identity, "geology_profile");
            if (!string.IsNullOrWhiteSpace(existingBase))
                return;

            // Translate the profile filename into its base name.
            string? profilePath = GetString(identity, "dropdown_profile");
            if (string.IsNullOrWhiteSpace(profilePath))
                return;

            string clean = profilePath.Trim().Trim('"');
            string baseName = Path.GetFileNameWithoutExtension(clean);

            identity["geology_profile"] = baseName;
        }
        /// <summary>
        /// JsonNode.Parse throws on malformed text. A literal null document yields null here and so
        /// hits the exception that names the file.
        /// </summary>
        private static JsonObject LoadJsonObject(string jsonFilePath)
        {
            string raw = PortableFilePathService.ResolveJsonPathsForRuntime(File.ReadAllText(jsonFilePath), jsonFilePath);
            JsonNode? node = JsonNode.Parse(raw);

            return node as JsonObject
                   ?? throw new InvalidOperationException("The JSON root must be an object: " + jsonFilePath);
        }

        /// <summary>
        /// Rank order: genus plus species, genus, common name, order, class, phylum, then the
        /// fallback label, then the file name. Example: genus "Ammonites" with a blank species
        /// gives "Ammonites". A missing classification object makes every lookup null, so only the
        /// fallbacks remain.
        /// </summary>
        private static string ExtractTaxon(
            JsonObject root,
            string fallbackInventory,
            string jsonFilePath)
        {
            JsonObject? scientific = root["taxonomy_and_identification"]?["scientific_classification"] as JsonObject;

            string? genus = GetString(scientific, "genus");
            string? species = GetString(scientific, "species");
            string? common = GetString(scientific, "common_name");
            string? order = GetString(scientific, "order");
            string? clazz = GetString(scientific, "class");
            string? phylum = GetString(scientific, "phylum");

            if (!string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species))
                return genus + " " + species;

            if (!string.IsNullOrWhiteSpace(genus))
                return genus!;

            if (!string.IsNullOrWhiteSpace(common))
                return common!;

            if (!string.IsNullOrWhiteSpace(order))
                return order!;

            if (!string.IsNullOrWhiteSpace(clazz))
                return clazz!;

            if (!string.IsNullOrWhiteSpace(phylum))
                return phylum!;

            if (!string.IsNullOrWhiteSpace(fallbackInventory))
                return fallbackInventory!;

            return Path.GetFileNameWithoutExtension(jsonFilePath);
        }
        /// <summary>
        /// Reads a value that may be a plain string or a dropdown object carrying "Label" or
        /// "label". Values are trimmed and blank results become null. Numbers, booleans and arrays
        /// yield null because TryGetValue&lt;string&gt; fails for them.
        /// </summary>
        private static string? ExtractDropdownValue(JsonObject? parent, string propertyName)
        {
            if (parent == null) return null;
            if (!parent.TryGetPropertyValue(propertyName, out JsonNode? node) || node == null) return null;

            if (node is JsonValue scalar && scalar.TryGetValue<string>(out string? raw))
            {
                string cleanRaw = raw?.Trim() ?? "";
                return string.IsNullOrWhiteSpace(cleanRaw) ? null : cleanRaw;
            }

            if (node is JsonObject obj)
            {
                // "Label" wins over "label". A string "Label" that is blank returns null without
                // trying "label"; a non-string "Label" falls through to it. Example: {"Label":"
                // Mollusca ","Value":3} gives "Mollusca".
                if (obj.TryGetPropertyValue("Label", out JsonNode? labelNode) &&
                    labelNode is JsonValue labelValue &&
                    labelValue.TryGetValue<string>(out string? rawLabel))
                {
                    string cleanLabel = rawLabel?.Trim() ?? "";
                    return string.IsNullOrWhiteSpace(cleanLabel) ? null : cleanLabel;
                }

                if (obj.TryGetPropertyValue("label", out JsonNode? lowerLabelNode) &&
                    lowerLabelNode is JsonValue lowerLabelValue &&
                    lowerLabelValue.TryGetValue<string>(out string? rawLowerLabel))
                {
                    string cleanLabel = rawLowerLabel?.Trim() ?? "";
                    return string.IsNullOrWhiteSpace(cleanLabel) ? null : cleanLabel;
                }
            }

            return null;
        }
        /// <summary>
        /// Every string read in the helper goes through the dropdown logic, so any field may hold a
        /// dropdown object.
        /// </summary>
        private static string? GetString(
            JsonObject? parent,
            string propertyName)
        {
            return ExtractDropdownValue(parent, propertyName);
        }

        /// <summary>
        /// A missing section, or one that is not an object, gives null.
        /// </summary>
        private static string? GetString(
            JsonObject root,
            string sectionName,
            string propertyName)
        {
            return GetString(
                root[sectionName] as JsonObject,
                propertyName);
        }

        /// <summary>
        /// A section holding JSON null is treated like a missing one, because the indexer returns
        /// null for both.
        /// </summary>
        private static void CopySectionIfPresent(
            JsonObject source,
            JsonObject destination,
            string sectionName)
        {
            JsonNode? section = source[sectionName];

            if (section == null)
                return;

            // DeepClone is required because a JsonNode can belong to only one parent. It also
            // keeps the sharing policy's edits to the copy from reaching the source.
            destination[sectionName] = section.DeepClone();
        }

        /// <summary>
        /// The subsection is stored directly under its own name, without its parent; callers
        /// rebuild the parent and attach it only when it is non-empty.
        /// </summary>
        private static void CopyNestedSection(
            JsonObject source,
            JsonObject destination,
            string parentName,
            string sectionName)
        {
            JsonObject? parent = source[parentName] as JsonObject;
            if (parent == null)
                return;

            if (!parent.TryGetPropertyValue(sectionName, out JsonNode? section) || section == null)
                return;

            destination[sectionName] = section.DeepClone();
        }

        /// <summary>
        /// A single shared options instance, used for both the in-place rewrite and the transfer
        /// copy.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new()
        {
            WriteIndented = true
        };
    }

    /// <summary>
    /// Owns the Thumbnail bitmap until Dispose.
    /// </summary>
    public sealed class FossilMobilePreviewItem : IDisposable
    {
        public string JsonPath { get; }

        /// <summary>
        /// Settable, but changing it after a thumbnail exists does not rebuild that thumbnail;
        /// ImageStatus does follow the new value.
        /// </summary>
        public string ImagePath { get; set; }

        public string InventoryOrName { get; }

        public string Taxon { get; }

        public Guid UniqueId { get; }

        public bool SensitiveLocalityProtected { get; }

        public Image? Thumbnail { get; private set; }

        /// <summary>
        /// Checks the file system on every read, so the status can change without the item
        /// changing.
        /// </summary>
        public string ImageStatus =>
            string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath)
                ? "No image"
                : Path.GetFileName(ImagePath);

        /// <summary>
        /// New items start selected.
        /// </summary>
        public bool IsSelected { get; set; } = true;

        /// <summary>
        /// Blank names fall back to the JSON file name, and a blank taxon falls back to the trimmed
        /// name or the file name. An all-zero id is replaced by a random one that no file holds.
        /// </summary>
        public FossilMobilePreviewItem(
            string jsonPath,
            string imagePath,
            string inventoryOrName,
            string taxon,
            Guid uniqueId,
            bool sensitiveLocalityProtected = false)
        {
            JsonPath = jsonPath;
            ImagePath = imagePath;
            InventoryOrName = string.IsNullOrWhiteSpace(inventoryOrName)
                ? Path.GetFileNameWithoutExtension(jsonPath)
                : inventoryOrName.Trim();

            Taxon = string.IsNullOrWhiteSpace(taxon)
                ? ExtractTaxon(inventoryOrName, jsonPath)
                : taxon.Trim();

            UniqueId = uniqueId == Guid.Empty ? Guid.NewGuid() : uniqueId;
            SensitiveLocalityProtected = sensitiveLocalityProtected;
        }

        /// <summary>
        /// Each call gets a fresh random id and is marked not sensitive.
        /// </summary>
        public FossilMobilePreviewItem(
            string jsonPath,
            string imagePath,
            string inventoryOrName,
            string taxon)
            : this(jsonPath, imagePath, inventoryOrName, taxon, Guid.NewGuid(), false)
        {
        }

        /// <summary>
        /// The size only matters on the first build; later calls return the cached image at
        /// whatever size it was made.
        /// </summary>
        public void EnsureThumbnail(int size = 110)
        {
            if (Thumbnail != null)
                return;

            Thumbnail = BuildThumbnail(size);
        }

        /// <summary>
        /// Missing images, a null cache result and any exception all produce the placeholder, so
        /// callers always receive an image.
        /// </summary>
        private Image BuildThumbnail(int size)
        {
            if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
                return CreatePlaceholder(size);

            try
            {
                using Bitmap? source = ThumbnailCache.GetThumbnail(ImagePath, "SpecimenImages", new Size(size, size), false);
                if (source == null)
                    return CreatePlaceholder(size);

                Bitmap thumb = new Bitmap(size, size);
                using Graphics g = Graphics.FromImage(thumb);

                g.Clear(Color.WhiteSmoke);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // The image is drawn scaled and centred inside the square, leaving the WhiteSmoke
                // background around it.
                Rectangle rect = FitRectangle(source.Size, new Rectangle(0, 0, size, size));
                g.DrawImage(source, rect);

                // Drawing at size - 1 keeps the right and bottom border lines inside the bitmap.
                g.DrawRectangle(
                    Pens.Gainsboro,
                    0,
                    0,
                    size - 1,
                    size - 1);

                return thumb;
            }
            catch
            {
                return CreatePlaceholder(size);
            }
        }


        private static string ExtractTaxon(
            string inventoryOrName,
            string jsonFilePath)
        {
            if (!string.IsNullOrWhiteSpace(inventoryOrName))
                return inventoryOrName.Trim();

            return Path.GetFileNameWithoutExtension(jsonFilePath);
        }

        /// <summary>
        /// The scale is capped at 1, so small images are centred at their own size and never
        /// enlarged. Example: 400x200 in a 110 square gives r = 0.275, a 110x55 rectangle at (0,
        /// 27); 50x30 stays 50x30 at (30, 40). A zero or negative size returns the whole area.
        /// </summary>
        private static Rectangle FitRectangle(Size inner, Rectangle outer)
        {
            if (inner.Width <= 0 || inner.Height <= 0)
                return outer;

            double rw = outer.Width / (double)inner.Width;
            double rh = outer.Height / (double)inner.Height;
            double r = Math.Min(1.0, Math.Min(rw, rh));

            // The Math.Max guard keeps very thin images at least one pixel wide or tall.
            int w = Math.Max(1, (int)Math.Round(inner.Width * r));
            int h = Math.Max(1, (int)Math.Round(inner.Height * r));

            int x = outer.X + (outer.Width - w) / 2;
            int y = outer.Y + (outer.Height - h) / 2;

            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// The caller owns the returned bitmap. The label text is inset 8 pixels on each side.
        /// </summary>
        private static Image CreatePlaceholder(int size)
        {
            Bitmap b = new Bitmap(size, size);

            using Graphics g = Graphics.FromImage(b);

            g.Clear(Color.WhiteSmoke);
            g.DrawRectangle(Pens.Silver, 0, 0, size - 1, size - 1);

            using SolidBrush brush = new SolidBrush(Color.DimGray);

            using StringFormat fmt = new StringFormat()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            g.DrawString(
                "No image",
                SystemFonts.MessageBoxFont,
                brush,
                new RectangleF(8, 8, size - 16, size - 16),
                fmt);

            return b;
        }

        /// <summary>
        /// Clearing the field lets a later EnsureThumbnail build a new image instead of returning a
        /// disposed one.
        /// </summary>
        public void Dispose()
        {
            Thumbnail?.Dispose();
            Thumbnail = null;
        }
    }

    /// <summary>
    /// A modal dialog whose result is read from SelectedSections after it closes.
    /// </summary>
    public sealed class FossilMobileSectionSelectionForm : Form
    {
        public FossilMobileExportSectionOptions SelectedSections { get; private set; }
        private readonly CheckBox _chkLithostratigraphy = new();
        private readonly CheckBox _chkObservedLithology = new();
        private readonly CheckBox _chkPhysicalDescription = new();
        private readonly CheckBox _chkMatrixDescription = new();
        private readonly CheckBox _chkTaphonomy = new();
        private readonly CheckBox _chkPaleoecologicalInterpretation = new();
        private readonly CheckBox _chkConservationState = new();
        private readonly CheckBox _chkMuseumExhibitionValue = new();
        private readonly CheckBox _chkScientificValue = new();
        private readonly CheckBox _chkPublicExhibitText = new();
        private readonly Button _btnSelectAll = new();
        private readonly Button _btnClearAll = new();
        private readonly Button _btnOk = new();
        private readonly Button _btnCancel = new();

        public FossilMobileSectionSelectionForm(FossilMobileExportSectionOptions? initialOptions = null)
        {
            // Cloning keeps the dialog from sharing the caller's options object. With no initial
            // options it starts from All().
            SelectedSections = (initialOptions ?? FossilMobileExportSectionOptions.All()).Clone();

            Text = "Select sections to send to Fossils Mobile";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Width = 560;
            Height = 520;

            Label info = new Label
            {
                Dock = DockStyle.Top,
                Height = 82,
                Padding = new Padding(12, 12, 12, 0),
                Text = "Choose the JSON sections that will be included in the copy sent to Fossils Mobile. " +
                       "The original JSON file is not reduced; only the transfer copy is filtered." +
                       "\r\n\r\nRecords marked ‘Hide sensitive locality data when sharing’ are automatically redacted in the transfer copy."
            };

            // Ten rows, one per checkbox; AutoScroll lets the list scroll when it does not fit.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                Padding = new Padding(18, 10, 18, 10),
                AutoScroll = true
            };

            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            AddCheck(table, _chkLithostratigraphy, "Lithostratigraphy", SelectedSections.Lithostratigraphy);
            AddCheck(table, _chkObservedLithology, "Observed lithology", SelectedSections.ObservedLithology);
            AddCheck(table, _chkPhysicalDescription, "Physical description", SelectedSections.PhysicalDescription);
            AddCheck(table, _chkMatrixDescription, "Matrix description", SelectedSections.MatrixDescription);
            AddCheck(table, _chkTaphonomy, "Taphonomy", SelectedSections.Taphonomy);
            AddCheck(table, _chkPaleoecologicalInterpretation, "Palaeoecological interpretation", SelectedSections.PaleoecologicalInterpretation);
            AddCheck(table, _chkConservationState, "Conservation state", SelectedSections.ConservationState);
            AddCheck(table, _chkMuseumExhibitionValue, "Museum exhibition value", SelectedSections.MuseumExhibitionValue);
            AddCheck(table, _chkScientificValue, "Scientific value", SelectedSections.ScientificValue);
            AddCheck(table, _chkPublicExhibitText, "Public exhibit text", SelectedSections.PublicExhibitText);

            _btnSelectAll.Text = "Select all";
            _btnSelectAll.Width = 110;
            _btnSelectAll.Height = 34;
            _btnSelectAll.Click += (_, _) => SetAll(true);

            _btnClearAll.Text = "Clear all";
            _btnClearAll.Width = 110;
            _btnClearAll.Height = 34;
            _btnClearAll.Click += (_, _) => SetAll(false);

            _btnOk.Text = "Continue";
            _btnOk.Width = 110;
            _btnOk.Height = 34;
            _btnOk.DialogResult = DialogResult.OK;
            // The Click handler runs before the dialog closes, including when Enter triggers the
            // AcceptButton. Cancel, Escape or closing the window leave SelectedSections as the
            // clone it opened with, so callers need to check DialogResult.
            _btnOk.Click += (_, _) => PopulateSelectedSections();

            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 110;
            _btnCancel.Height = 34;
            _btnCancel.DialogResult = DialogResult.Cancel;

            // Select all and Clear all sit on the left; Continue and Cancel sit on the right.
            FlowLayoutPanel left = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 260,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(10)
            };
            left.Controls.Add(_btnSelectAll);
            left.Controls.Add(_btnClearAll);

            FlowLayoutPanel right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 260,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(10)
            };
            // RightToLeft flow puts Cancel at the far right with Continue beside it.
            right.Controls.Add(_btnCancel);
            right.Controls.Add(_btnOk);

            Panel bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58
            };

            bottom.Controls.Add(left);
            bottom.Controls.Add(right);

            // The Fill table is added first so the top label and bottom bar are laid out before
            // it, leaving the table the space between them.
            Controls.Add(table);
            Controls.Add(bottom);
            Controls.Add(info);

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// TableLayoutPanel fills cells in the order controls are added, so the order of AddCheck
        /// calls is the order shown on screen.
        /// </summary>
        private static void AddCheck(TableLayoutPanel table, CheckBox checkBox, string text, bool value)
        {
            checkBox.AutoSize = true;
            checkBox.Checked = value;
            checkBox.Text = text;
            checkBox.Margin = new Padding(4, 8, 4, 8);
            table.Controls.Add(checkBox);
        }

        /// <summary>
        /// Walks every nested control, so it sets every CheckBox in the form, whichever panel holds
        /// it.
        /// </summary>
        private void SetAll(bool value)
        {
            foreach (CheckBox cb in Controls
                                        .OfType<Control>()
                                        .SelectMany(GetFlatControls)
                                        .OfType<CheckBox>())
            {
                cb.Checked = value;
            }
        }

        /// <summary>
        /// Depth-first: each child is yielded before its own descendants.
        /// </summary>
        private static IEnumerable<Control> GetFlatControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;

                foreach (Control nested in GetFlatControls(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// GeologicalAge and PaleocoordinateAndReferences have no checkbox, so they keep the values
        /// the dialog opened with.
        /// </summary>
        private void PopulateSelectedSections()
        {
            SelectedSections = new FossilMobileExportSectionOptions
            {
                Lithostratigraphy = _chkLithostratigraphy.Checked,
                ObservedLithology = _chkObservedLithology.Checked,
                PhysicalDescription = _chkPhysicalDescription.Checked,
                MatrixDescription = _chkMatrixDescription.Checked,
                Taphonomy = _chkTaphonomy.Checked,
                PaleoecologicalInterpretation = _chkPaleoecologicalInterpretation.Checked,
                ConservationState = _chkConservationState.Checked,
                MuseumExhibitionValue = _chkMuseumExhibitionValue.Checked,
                ScientificValue = _chkScientificValue.Checked,
                PublicExhibitText = _chkPublicExhibitText.Checked,
                GeologicalAge = SelectedSections.GeologicalAge,
                PaleocoordinateAndReferences = SelectedSections.PaleocoordinateAndReferences
            };
        }
    }
}

/*
 * Shows a modal picker for choosing specimen records to add to an exhibition. The constructor
 * turns each RecordEntry into a PickerInfo by reading nested record properties through reflection,
 * then fills the category box and the first page. Changes to the search text, browse mode or
 * category each reset the page to zero and call RefreshList. RefreshList filters, sorts by
 * inventory number, takes one page of 72, and rebuilds the list and its thumbnail ImageList
 * together. Entries whose normalized path is in the already-assigned set are shown greyed out and
 * are dropped on accept, so SelectedEntries holds only unassigned entries when the dialog returns
 * OK.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataQualityForms;
internal sealed class SpecimenPickerForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Number of items per page, also passed as the tooltip wrap width. With 150 matches there are
    /// ceil(150/72) = 3 pages, and the last one holds 6 items.
    /// </summary>
    private const int PageSize = 72;
    private readonly System.Collections.Generic.IReadOnlyList<global::RecordEntry> _entries;
    /// <summary>
    /// Checked against PickerInfo.Path, which is a full path from NormalizePath. A match therefore
    /// depends on the caller storing paths in the same form and on this set's own comparer.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _alreadyAssigned;
    private readonly System.Windows.Forms.TextBox _search = new();
    private readonly System.Windows.Forms.ComboBox _browseBy = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 150 };
    private readonly System.Windows.Forms.ComboBox _category = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 220 };
    private readonly System.Windows.Forms.ListView _list = new();
    private readonly System.Windows.Forms.ImageList _images = new();
    private readonly System.Windows.Forms.Label _page = new() { AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
    private readonly System.Windows.Forms.Button _previous = new() { Text = "Previous", AutoSize = true };
    private readonly System.Windows.Forms.Button _next = new() { Text = "Next", AutoSize = true };
    /// <summary>
    /// Holds one PickerInfo per entry, built once in the constructor; all filtering and grouping
    /// read from this list rather than from _entries.
    /// </summary>
    private readonly System.Collections.Generic.List<PickerInfo> _infos = new();
    /// <summary>
    /// Zero-based page number. The Next handler may push it past the end, and RefreshList clamps it
    /// back into range.
    /// </summary>
    private int _pageIndex;

    /// <summary>
    /// Stays empty unless AcceptSelection succeeds, so after Cancel it reads as an empty list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<global::RecordEntry> SelectedEntries { get; private set; } = System.Array.Empty<global::RecordEntry>();

    public SpecimenPickerForm(
        System.Collections.Generic.IReadOnlyList<global::RecordEntry> entries,
        System.Collections.Generic.HashSet<string> alreadyAssigned)
    {
        // Null arguments become an empty list and an empty case-insensitive set, so the later
        // loops and lookups need no null checks.
        _entries = entries ?? System.Array.Empty<global::RecordEntry>();
        _alreadyAssigned = alreadyAssigned ?? new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        Text = "Add specimens to exhibition";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(900, 620);
        Size = new System.Drawing.Size(1180, 780);
        // Order matters: the layout must exist and _infos must be filled before PopulateCategories
        // and RefreshList read them.
        BuildLayout();
        LoadInfos();
        PopulateCategories();
        RefreshList();
        global::CalteMex.Theming.ApplicationThemeManager.Register(this);
    }
    protected override void Dispose(bool disposing)
    {
        // The ImageList is not a child control, so it is disposed explicitly here.
        if (disposing)
            _images.Dispose();

        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        var header = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 48,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(10, 8, 10, 4)
        };
        _search.Width = 250;
        _search.PlaceholderText = "Search inventory, taxon, locality...";
        _browseBy.Items.AddRange(new object[] { "All", "Taxonomy", "Formation", "Locality", "Acquisition year" });
        // Selecting "All" here runs before the SelectedIndexChanged handler is attached below, so
        // no refresh runs while _infos is still empty.
        _browseBy.SelectedIndex = 0;
        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Search",
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 7, 5, 0)
        });

        header.Controls.Add(_search);
        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Browse by",
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(14, 7, 5, 0)
        });

        header.Controls.Add(_browseBy);

        // Has no label of its own; its items come from PopulateCategories and depend on the browse
        // mode.
        header.Controls.Add(_category);
        _images.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
        // This size is also used for requested thumbnails and for the placeholder bitmap.
        _images.ImageSize = new System.Drawing.Size(170, 112);
        _list.Dock = System.Windows.Forms.DockStyle.Fill;
        _list.View = System.Windows.Forms.View.LargeIcon;
        _list.MultiSelect = true;
        _list.HideSelection = false;
        _list.LabelWrap = true;
        _list.ShowItemToolTips = true;
        _list.LargeImageList = _images;
        _list.UseCompatibleStateImageBehavior = false;
        var footer = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 48,
            Padding = new System.Windows.Forms.Padding(10, 7, 10, 6),
            ColumnCount = 3
        };
        footer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        footer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        var pager = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight };
        pager.Controls.Add(_previous);
        pager.Controls.Add(_page);
        pager.Controls.Add(_next);
        // DialogResult None keeps a click from closing the form; AcceptSelection decides whether
        // to set OK.
        var addButton = new System.Windows.Forms.Button { Text = "Add selected", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.None };
        var cancelButton = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        footer.Controls.Add(pager, 0, 0);
        footer.Controls.Add(addButton, 1, 0);
        footer.Controls.Add(cancelButton, 2, 0);
        // The Fill list is added before the docked footer and header so that it fills only the
        // space they leave.
        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(header);
        CancelButton = cancelButton;
        _search.TextChanged += (sender, e) => { _pageIndex = 0; RefreshList(); };
        // The category list is rebuilt before refreshing, and setting its selection there can also
        // fire the category handler.
        _browseBy.SelectedIndexChanged += (sender, e) => { _pageIndex = 0; PopulateCategories(); RefreshList(); };
        _category.SelectedIndexChanged += (sender, e) => { _pageIndex = 0; RefreshList(); };
        _previous.Click += (sender, e) => { if (_pageIndex > 0) { _pageIndex--; RefreshList(); } };
        // No upper bound is checked here; RefreshList clamps the index and disables Next on the
        // last page.
        _next.Click += (sender, e) => { _pageIndex++; RefreshList(); };
        addButton.Click += (sender, e) => AcceptSelection();
        _list.DoubleClick += (sender, e) => AcceptSelection();
    }
    private void LoadInfos()
    {
        foreach (global::RecordEntry entry in _entries)
        {
            // Stored as a full path so it can be compared with the already-assigned set.
            var path = NormalizePath(entry.FilePath);
            // Falls back to the file name without extension, e.g. "specimens/AB-12.json" gives
            // "AB-12".
            var inventory = ReadValue(entry.Record, "RecordIdentity", "InventoryNumber") ?? System.IO.Path.GetFileNameWithoutExtension(entry.FilePath);
            var genus = ReadValue(entry.Record, "TaxonomyAndIdentification", "ScientificClassification", "Genus") ?? string.Empty;
            var species = ReadValue(entry.Record, "TaxonomyAndIdentification", "ScientificClassification", "Species") ?? string.Empty;
            // Joins genus and species and skips blanks, so a record with only a genus shows just
            // the genus. If both are blank, the short label is used, then the inventory.
            var name = string.Join(' ', new[] { genus, species }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (string.IsNullOrWhiteSpace(name))
                name = ReadValue(entry.Record, "RecordIdentity", "SummaryDisplayLabelShort") ?? inventory;

            var formation = ReadValue(entry.Record, "GeologyAndContext", "Lithostratigraphy", "Formation") ?? string.Empty;
            // Joins the non-blank parts with ", ". For example, a blank locality with a province
            // and country gives "Province, Country".
            var locality = string.Join(
                ", ",
                new[]
                {
                    ReadValue(entry.Record, "Provenance", "Locality"),
                    ReadValue(entry.Record, "Provenance", "ProvinceState"),
                    ReadValue(entry.Record, "Provenance", "Country"),
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // May be empty when no year can be found.
            var year = ExtractYear(ReadValue(entry.Record, "Provenance", "AcquisitionDetails", "Date"));
            var imagePath = ResolveImagePath(entry);
            _infos.Add(new(entry, path, inventory, name, genus, formation, locality, year, imagePath));
        }
    }
    private void PopulateCategories()
    {
        var mode = _browseBy.SelectedItem?.ToString() ?? "All";
        // Remembered so that, after a mode change, the same category stays selected if it still
        // exists; otherwise the selection falls back to "All" at index 0.
        var previous = _category.SelectedItem?.ToString();
        _category.BeginUpdate();
        try
        {
            _category.Items.Clear();
            _category.Items.Add("All");
            // In "All" mode the box holds only "All" and is disabled.
            if (mode != "All")
            {
                // De-duplicated and sorted case-insensitively, so "Jurassic" and "jurassic" appear
                // once, using the first spelling encountered.
                foreach (var value in _infos
                    .Select(info => GetGroupValue(info, mode))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(System.StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(value => value, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    _category.Items.Add(value);
                }
            }

            var index = previous is null ? -1 : _category.FindStringExact(previous);
            _category.SelectedIndex = index >= 0 ? index : 0;
            _category.Enabled = mode != "All";
        }
        finally
        {
            _category.EndUpdate();
        }
    }
    private void RefreshList()
    {
        // Trimmed text is matched as a case-insensitive substring of each item's SearchText.
        var search = _search.Text.Trim();
        var mode = _browseBy.SelectedItem?.ToString() ?? "All";
        var category = _category.SelectedItem?.ToString() ?? "All";
        IEnumerable<PickerInfo> filtered = _infos;
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(
                info => info.SearchText.Contains(
                    search,
                    System.StringComparison.CurrentCultureIgnoreCase));

        // Compares through GetGroupValue, so the "Unknown formation" category matches items whose
        // formation is blank.
        if (mode != "All" && category != "All")
            filtered = filtered.Where(info => string.Equals(GetGroupValue(info, mode), category, System.StringComparison.CurrentCultureIgnoreCase));

        var matches = filtered.OrderBy(info => info.Inventory, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        // At least one page, so an empty result shows "1 / 1" and Clamp gets a valid range of 0 to
        // 0 instead of a maximum of -1.
        var pageCount = System.Math.Max(1, (int)System.Math.Ceiling(matches.Count / (double)PageSize));
        _pageIndex = System.Math.Clamp(_pageIndex, 0, pageCount - 1);
        // For example, page index 2 skips the first 144 matches.
        var pageItems = matches.Skip(_pageIndex * PageSize).Take(PageSize).ToList();
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            // Images are cleared together with the items, so each new item's image index is the
            // position of the thumbnail just added.
            _images.Images.Clear();
            foreach (PickerInfo info in pageItems)
            {
                _images.Images.Add(LoadThumbnail(info.ImagePath));
                // Assigned items stay visible but grey and labelled; AcceptSelection filters them
                // out.
                var assigned = _alreadyAssigned.Contains(info.Path);
                System.Windows.Forms.ListViewItem item = new(info.Inventory + System.Environment.NewLine + info.Name, _images.Images.Count - 1)
                {
                    Tag = info,
                    ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(string.Join(System.Environment.NewLine, new[] { info.Inventory, info.Name, info.Formation, info.Locality }.Where(value => !string.IsNullOrWhiteSpace(value))), PageSize),
                    ForeColor = assigned ? System.Drawing.SystemColors.GrayText : System.Drawing.SystemColors.ControlText
                };
                if (assigned)
                    item.Text += System.Environment.NewLine + "Already in exhibition";

                _list.Items.Add(item);
            }
        }
        finally
        {
            _list.EndUpdate();
        }
        // For example, page 3 of 150 matches reads "3 / 3 • 150 matching".
        _page.Text = $"  {_pageIndex + 1} / {pageCount}  •  {matches.Count} matching  ";
        _previous.Enabled = _pageIndex > 0;
        _next.Enabled = _pageIndex + 1 < pageCount;
    }
    private void AcceptSelection()
    {
        // Items whose Tag is not a PickerInfo, and items already assigned, are dropped. Distinct
        // removes repeated entries.
        var selected = _list.SelectedItems.Cast<System.Windows.Forms.ListViewItem>()
            .Select(item => item.Tag as PickerInfo)
            .Where(IsSelectable)
            .Select(info => info!.Entry)
            .Distinct()
            .ToList();
        // Covers both an empty selection and a selection made up only of already-assigned
        // specimens; the dialog stays open.
        if (selected.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "Select one or more specimens that are not already in this exhibition.", "Add specimens", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        SelectedEntries = selected;
        // Setting DialogResult on a modal form ends it with OK, which tells the caller to read
        // SelectedEntries.
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }
    /// <summary>
    /// Returns the cached thumbnail when it can. Any exception or null result falls through to a
    /// drawn "No image" bitmap, so every item always gets an image.
    /// </summary>
    private System.Drawing.Bitmap LoadThumbnail(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                var thumbnail = global::App.Dialogs.ThumbnailCache.GetThumbnail(path, "SpecimenImages", _images.ImageSize, false);
                if (thumbnail is not null)
                    return thumbnail;
            }
            catch
            {
            }
        }

        System.Drawing.Bitmap placeholder = new(_images.ImageSize.Width, _images.ImageSize.Height);
        using (var graphics = System.Drawing.Graphics.FromImage(placeholder))
        {
            graphics.Clear(System.Drawing.SystemColors.ControlLightLight);
            System.Windows.Forms.TextRenderer.DrawText(graphics, "No image", Font,
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, placeholder.Size),
                System.Drawing.SystemColors.GrayText,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter |
                System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
        return placeholder;
    }
    /// <summary>
    /// The mode strings must match the items in _browseBy. Blank values map to an "Unknown…"
    /// bucket, so each item belongs to exactly one category, and an unrecognized mode yields "All".
    /// </summary>
    private static string GetGroupValue(PickerInfo info, string mode) => mode switch
    {
        "Taxonomy" => string.IsNullOrWhiteSpace(info.Genus) ? "Unidentified" : info.Genus,
        "Formation" => !string.IsNullOrWhiteSpace(info.Formation) ? info.Formation : "Unknown formation",
        "Locality" => !string.IsNullOrWhiteSpace(info.Locality) ? info.Locality : "Unknown locality",
        "Acquisition year" => !string.IsNullOrWhiteSpace(info.Year) ? info.Year : "Unknown year",
        _ => "All"
    };
    /// <summary>
    /// A parseable date gives its year, e.g. "12/05/1987" gives "1987". Otherwise the first
    /// standalone year from 1800 to 2099 in the text is used, so "acquired c. 1923" gives "1923".
    /// Anything else gives an empty string.
    /// </summary>
    private static string ExtractYear(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (System.DateTime.TryParse(value, out var date))
        {
            return date.Year.ToString();
        }

        var match = System.Text.RegularExpressions.Regex.Match(value, @"\b(18|19|20)\d{2}\b");
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Tries the extracted, original and primary image fields in that order, then resolves the name
    /// against the record's folder, the images folder, the data folder and the application folder.
    /// </summary>
    private static string? ResolveImagePath(global::RecordEntry entry)
    {
        var imageFile = FirstNonBlank(
            ReadValue(entry.Record, "SourceAndAssets", "Images", "ExtractedFile"),
            ReadValue(entry.Record, "SourceAndAssets", "Images", "OriginalFile"),
            ReadValue(entry.Record, "SourceAndAssets", "Images", "PrimaryFile"));
        if (string.IsNullOrWhiteSpace(imageFile))
            return null;

        var resolved = ImageFolderResolver.ResolveFilePath(imageFile, null, new[] { System.IO.Path.GetDirectoryName(entry.FilePath), CalteMex.Collections.CollectionDataPathProvider.ImagesFolder, CalteMex.Collections.CollectionDataPathProvider.DataFolder, System.AppContext.BaseDirectory });
        if (string.IsNullOrWhiteSpace(resolved))
            return null;

        if (System.IO.File.Exists(resolved))
            return resolved;

        // A resolved folder is accepted only as a directory; its first file with an image
        // extension is used, in enumeration order.
        if (!System.IO.Directory.Exists(resolved))
            return null;

        try
        {
            // The extension is lower-cased, so ".JPG" matches as well.
            return System.IO.Directory.EnumerateFiles(resolved).FirstOrDefault(file => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp" }.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the property chain by public, case-insensitive name; a missing property or null value
    /// makes the result null.
    /// </summary>
    private static string? ReadValue(object? source, params string[] path)
    {
        object? current = source;
        foreach (var segment in path)
        {
            if (current is null)
            {
                break;
            }

            var property = current.GetType().GetProperty(segment, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            current = property?.GetValue(current);
        }

        if (current is null)
        {
            return null;
        }

        if (current is string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        // A non-string value is read through its Label property if it has one. Otherwise ToString
        // is used, unless it returns a namespace-qualified type name, which is treated as having
        // no value.
        var labelProperty = current.GetType().GetProperty("Label", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
        var label = labelProperty?.GetValue(current) as string;
        if (!string.IsNullOrWhiteSpace(label))
            return label.Trim();

        var display = current.ToString() ?? string.Empty;
        return display.StartsWith(current.GetType().Namespace + ".", System.StringComparison.Ordinal)
            ? null
            : string.IsNullOrWhiteSpace(display) ? null : display.Trim();
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    /// <summary>
    /// GetFullPath can throw on malformed input; the raw string is then kept so loading continues.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return System.IO.Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }
    private bool IsSelectable(PickerInfo? info) => info is not null && !_alreadyAssigned.Contains(info.Path);
    private sealed record PickerInfo(global::RecordEntry Entry, string Path, string Inventory, string Name, string Genus, string Formation, string Locality, string Year, string? ImagePath)
    {
        /// <summary>
        /// Combines every shown field with the entry's own SearchText, so a search can match any of
        /// them.
        /// </summary>
        public string SearchText => string.Join(" ", Inventory, Name, Genus, Formation, Locality, Year, Entry.SearchText);
    }
}

/*
 * Hosts a Macrostrat map control as a fixed-height section editor for a museum specimen record,
 * and copies map state between the record and the map in both directions. SetModel loads the
 * record into the map under a _loading guard, so the map's own change events do not write back
 * into the record during a load. User edits arrive through MapStateChanged, are saved into the
 * record's MacrostratMapState, and raise DataChanged and SaveRequested. While no map is selected,
 * a clickable overlay covers the map below a 42-pixel top band, and it follows size and theme
 * changes.
 */
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.ProfileSupport;
using CalteMex.Theming;
using FreePreview;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace CalteMex.Controls;

public sealed class MacrostratMapSectionControl : UserControl, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
{
    /// <summary>
    /// The section starts 520 wide. It can shrink to 320 wide but never below the compact height.
    /// </summary>
    private const int CompactSectionWidth = 520;
    private const int DefaultCompactSectionHeight = 380;
    private const int MinimumSectionWidth = 320;

    private readonly MacrostratMapControl _map;
    private readonly Panel _compactEmptySurface;
    private readonly Label _compactEmptyMessage;
    /// <summary>
    /// Read once from settings in the constructor and kept for the control's lifetime. It serves as
    /// both the minimum height and the floor for the preferred height.
    /// </summary>
    private readonly int _compactSectionHeight;
    private MuseumSpecimenRecord _model;
    /// <summary>
    /// True only while LoadFromModel runs. Map_MapStateChanged checks it so that pushing values
    /// into the map is not saved back as a user edit.
    /// </summary>
    private bool _loading;

    public MacrostratMapSectionControl(MuseumSpecimenRecord record)
    {
        _model = record ?? new MuseumSpecimenRecord();
        AppSettings settings = AppSettingsStore.Load();
        // With a fixed height enabled, the configured height is raised to at least 230. For
        // example, 180 becomes 230 while 300 stays 300. Without it, the height is 380.
        _compactSectionHeight = settings.hiddenSettings.SectionFixHeight
            ? Math.Max(230, settings.hiddenSettings.SectionHeight)
            : DefaultCompactSectionHeight;

        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = false;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
        Size = new Size(CompactSectionWidth, _compactSectionHeight);
        MinimumSize = new Size(MinimumSectionWidth, _compactSectionHeight);

        _map = new MacrostratMapControl
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };

        Controls.Add(_map);

        _compactEmptySurface = new Panel
        {
            Name = "pnlMacrostratCompactEmpty",
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Visible = false
        };

        _compactEmptyMessage = new Label
        {
            Name = "lblMacrostratCompactEmpty",
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "No Macrostrat map selected.\r\nOpen full screen to select a map.",
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Regular),
            Padding = new Padding(20),
            Cursor = Cursors.Hand
        };
        ApplicationThemeManager.PreserveCustomAppearance(_compactEmptyMessage);
        _compactEmptyMessage.Click += CompactEmptyMessage_Click;
        _compactEmptySurface.Controls.Add(_compactEmptyMessage);
        Controls.Add(_compactEmptySurface);
        // The overlay is added after the map and brought to the front, so it sits over the map
        // when visible.
        _compactEmptySurface.BringToFront();
        SizeChanged += UserControl_SizeChanged;
        ApplicationThemeManager.SelectedThemeChanged += ApplicationThemeManager_SelectedThemeChanged;

        _map.MapStateChanged += Map_MapStateChanged;
        _map.ContextualHelpRequested += Map_ContextualHelpRequested;
        // Any DataChanged or SaveRequested raised from here has no subscribers yet, because the
        // constructor has not returned.
        SetModel(_model);
    }

    /// <summary>
    /// Keeps auto-sizing layouts from shrinking the section below 320 wide or below the compact
    /// height.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        Size preferred = base.GetPreferredSize(proposedSize);
        return new Size(Math.Max(MinimumSectionWidth, preferred.Width), Math.Max(_compactSectionHeight, preferred.Height));
    }

    public event EventHandler? DataChanged;

    public event EventHandler<RecordChangedEventArgs>? SaveRequested;

    public bool IsEditorEnabled => Enabled && Visible;

    public void SetModel(MuseumSpecimenRecord model)
    {
        _model = model ?? new MuseumSpecimenRecord();
        // This snapshot is compared after loading, because LoadFromModel may rewrite ThumbnailFile
        // with the name the map settled on.
        string? before = _model.GeologyAndContext?.MacrostratMap?.ThumbnailFile;
        _loading = true;
        try
        {
            LoadFromModel();
        }
        finally
        {
            _loading = false;
        }

        UpdateEmptyStateOverlay();

        string? after = _model.GeologyAndContext?.MacrostratMap?.ThumbnailFile;
        // A load counts as a change only when the thumbnail name differs, compared without case.
        // Programmatic refreshes never raise the events, even if the name changed.
        if (!RecordRefreshContext.IsProgrammaticModelRefresh &&
            !string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
            SaveRequested?.Invoke(this, new RecordChangedEventArgs(_model));
        }
    }

    private void LoadFromModel()
    {
        GpsCoordinates? gps = _model.Provenance?.GpsCoordinates;
        MacrostratMapState? state = _model.GeologyAndContext?.MacrostratMap;
        // The first non-null value wins: the GUID in "D" form, then the inventory number, then the
        // title, then "unassigned". An empty inventory number is not null, so it is used as it is.
        string cacheIdentity = _model.RecordIdentity?.UniqueId?.ToString("D") ??
            _model.RecordIdentity?.InventoryNumber ??
            _model.RecordIdentity?.RecordTitle ??
            "unassigned";
        _map.SetSpecimenCacheIdentity(cacheIdentity);
        // Older state with only PreviewImage still supplies a thumbnail name.
        _map.SetThumbnailFileName(state?.ThumbnailFile ?? state?.PreviewImage);

        // Coordinates stored in the saved map URL take priority over the specimen's GPS values.
        // They are used only when both x and y parse.
        if (!TryReadAppletValues(state?.MapUrl, out double latitude, out double longitude))
        {
            latitude = ReadLatitude(gps);
            longitude = ReadLongitude(gps);
        }

        // With no saved state, the map gets zoom 8, no selection and all three layers on.
        _map.SetLocation(latitude, longitude, state?.Zoom ?? 8, false, state?.HasSelection ?? false);
        _map.SetLayers(state?.ShowGeology ?? true, state?.ShowFossils ?? true, state?.ShowColumns ?? true, false);
        _map.RefreshPreviewForCurrentSpecimen();

        // Copies the map's thumbnail name back into existing state so the before/after check in
        // SetModel can see it. No state is created here when none exists.
        if (state != null && !string.Equals(state.ThumbnailFile, _map.ThumbnailFileName, StringComparison.OrdinalIgnoreCase))
        {
            state.ThumbnailFile = _map.ThumbnailFileName;
        }
    }

    private void Map_MapStateChanged(object? sender, EventArgs e)
    {
        if (_loading)
        {
            return;
        }

        SaveToModel();
        UpdateEmptyStateOverlay();
        DataChanged?.Invoke(this, EventArgs.Empty);
        SaveRequested?.Invoke(this, new RecordChangedEventArgs(_model));
    }

    private void SaveToModel()
    {
        // Creates any missing containers, so the first edit on a blank record still has a place to
        // be stored.
        _model.GeologyAndContext ??= new GeologyAndContext();
        _model.GeologyAndContext.MacrostratMap ??= new MacrostratMapState();
        MacrostratMapState state = _model.GeologyAndContext.MacrostratMap;
        state.HasSelection = _map.HasMapSelection;
        state.Zoom = _map.Zoom;
        state.ShowGeology = _map.ShowGeology;
        state.ShowFossils = _map.ShowFossils;
        state.ShowColumns = _map.ShowColumns;
        state.MapUrl = _map.CurrentMapUrl;
        state.ThumbnailFile = _map.ThumbnailFileName;
        // Provider and RetrievedUtc are overwritten on every map change, not only when the
        // location moves.
        state.Provider = "Macrostrat";
        state.RetrievedUtc = DateTime.UtcNow;
    }

    private void UpdateEmptyStateOverlay()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        // The overlay shows whenever the map reports no selection. Bounds and theme are refreshed
        // only when it becomes or stays visible.
        bool showEmptyState = !_map.HasMapSelection;
        _compactEmptySurface.Visible = showEmptyState;
        if (!showEmptyState)
        {
            return;
        }

        UpdateEmptySurfaceBounds();
        UpdateEmptySurfaceTheme();
        _compactEmptySurface.BringToFront();
        _compactEmptyMessage.BringToFront();
    }

    private void UpdateEmptySurfaceBounds()
    {
        if (_compactEmptySurface.IsDisposed)
        {
            return;
        }

        int surfaceWidth = Math.Max(0, ClientSize.Width);
        // The overlay leaves the top 42 pixels of the map uncovered, and both dimensions are
        // clamped at 0. For example, a 520×380 client area gives a 520×338 overlay at y 42.
        int surfaceHeight = Math.Max(0, ClientSize.Height - 42);
        _compactEmptySurface.Bounds = new Rectangle(0, 42, surfaceWidth, surfaceHeight);
    }

    private void UpdateEmptySurfaceTheme()
    {
        if (_compactEmptySurface.IsDisposed || _compactEmptyMessage.IsDisposed)
        {
            return;
        }

        // With an active palette, the overlay uses its surface color and, if the profile enables
        // it, a texture image. Without one, it falls back to system colors and removes any
        // leftover texture.
        if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette palette))
        {
            ThemeProfile profile = ApplicationThemeManager.GetActiveThemeProfile() ?? ThemeProfile.CreateDefaultBuiltInTemplate();
            if (profile.UseTextureOnUserControls && !string.IsNullOrWhiteSpace(profile.TextureImagePath))
            {
                ThemeImages.ApplyThemeImage(
                    _compactEmptySurface,
                    profile.TextureImagePath,
                    profile.TextureLayout,
                    palette.Surface,
                    profile.FitTextureToControl);
            }
            else
            {
                ThemeImages.RemoveThemeImage(_compactEmptySurface);
                _compactEmptySurface.BackColor = palette.Surface;
            }

            _compactEmptyMessage.ForeColor = palette.SecondaryText;
        }
        else
        {
            ThemeImages.RemoveThemeImage(_compactEmptySurface);
            _compactEmptySurface.BackColor = SystemColors.Control;
            _compactEmptyMessage.ForeColor = SystemColors.GrayText;
        }

        // Passing true also repaints the message label inside the surface.
        _compactEmptySurface.Invalidate(true);
    }

    private void ApplicationThemeManager_SelectedThemeChanged(object? sender, ApplicationThemeChangedEventArgs e)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        // The theme event can be raised off the UI thread, so the update is posted to the
        // control's thread. Disposal or a missing handle during posting is ignored, and the update
        // is simply dropped.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(UpdateEmptySurfaceTheme));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        UpdateEmptySurfaceTheme();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The manager's event holds a reference to this control until it is removed here, so
            // the handler must be detached on disposal.
            ApplicationThemeManager.SelectedThemeChanged -= ApplicationThemeManager_SelectedThemeChanged;
        }

        base.Dispose(disposing);
    }

    private void Map_ContextualHelpRequested(object? sender, EventArgs e)
    {
        HtmlHelpService.ShowContext(FindForm(), HelpContextIds.MacrostratMap);
    }

    /// <summary>
    /// Parses the URL fragment as '&amp;'-separated name=value pairs, splitting each pair at its
    /// first '='. Names and values are unescaped, names are matched without case, and numbers use
    /// invariant culture. Here x is longitude and y is latitude, and the last parsable pair for
    /// each wins. For example, "#x=-73.5&amp;y=45.5&amp;z=7" gives latitude 45.5 and longitude
    /// -73.5, with z ignored. A missing or unparsable x or y returns false with both outputs at 0.
    /// </summary>
    private static bool TryReadAppletValues(string? value, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        string fragment = uri.Fragment.TrimStart('#');
        if (string.IsNullOrWhiteSpace(fragment))
        {
            return false;
        }

        double? parsedLatitude = null;
        double? parsedLongitude = null;
        foreach (string pair in fragment.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            string name = Uri.UnescapeDataString(parts[0]);
            string parsedValue = Uri.UnescapeDataString(parts[1]);
            if (name.Equals("x", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(parsedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLongitudeValue))
            {
                parsedLongitude = parsedLongitudeValue;
            }
            else if (name.Equals("y", StringComparison.OrdinalIgnoreCase) &&
                     double.TryParse(parsedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLatitudeValue))
            {
                parsedLatitude = parsedLatitudeValue;
            }
        }

        if (!parsedLatitude.HasValue || !parsedLongitude.HasValue)
        {
            return false;
        }

        latitude = parsedLatitude.Value;
        longitude = parsedLongitude.Value;
        return true;
    }

    private static double ReadLatitude(GpsCoordinates? gps)
    {
        // Missing or non-numeric GPS text falls back to a fixed default latitude. ReadLongitude
        // does the same for longitude.
        return double.TryParse(gps?.Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 45.5;
    }

    private static double ReadLongitude(GpsCoordinates? gps)
    {
        return double.TryParse(gps?.Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : -73.4135;
    }

    /// <summary>
    /// Clicking the empty-state message asks the map to open its full-screen view, where a map can
    /// be selected.
    /// </summary>
    private void CompactEmptyMessage_Click(object? sender, EventArgs e)
    {
        _map.RequestEnterFullScreenFromSection();
    }

    /// <summary>
    /// Bounds are updated even while the overlay is hidden, so it appears at the right size later.
    /// </summary>
    private void UserControl_SizeChanged(object? sender, EventArgs e)
    {
        UpdateEmptySurfaceBounds();
    }
}

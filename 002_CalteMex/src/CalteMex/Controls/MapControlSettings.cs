/*
 * Holds every text, pixel size, coordinate limit, map message key and delay the map control uses,
 * as a settable bag of properties that can be loaded from the settings file. CreateDefault makes
 * an empty instance and runs ApplyDefaults on it, so a fresh object and a loaded one are
 * normalized by the same rules. ApplyDefaults treats each property by its kind. Blank texts and
 * non-positive sizes and delays get fixed fallbacks, offsets are only raised to zero, and
 * coordinates and their limits are replaced only when out of range. BaseCollectionPath is the one
 * property it leaves as it is.
 */
namespace CalteMex.Controls;

/// <summary>
/// Texts, layout metrics, limits and map keys of <see cref="GpsMapControl2"/>. The control starts
/// from <see cref="CreateDefault"/> and may read an override from the "GpsMapControl2Settings"
/// object of the settings file; <see cref="ApplyDefaults"/> fills whatever that object leaves out.
/// </summary>
public sealed class MapControlSettings
{
    public string ControlName { get; set; } = string.Empty;
    /// <summary>
    /// These are pixel sizes. ApplyDefaults replaces 0 or a negative value, so a settings file
    /// giving ControlWidth 0 ends with 640, while one giving 500 keeps 500.
    /// </summary>
    public int ControlWidth { get; set; }
    public int DefaultControlHeight { get; set; }
    public int Pad { get; set; }
    public int RowH { get; set; }
    public int LabelYOffset { get; set; }
    public int LatLabelToValueX { get; set; }
    public int LatValueWidth { get; set; }
    public int LatLngGap { get; set; }
    public int LngLabelToValueX { get; set; }
    public int LngValueWidth { get; set; }
    public int ButtonsLeftGap { get; set; }
    public int ButtonTopOffset { get; set; }
    public int ButtonHeightExtra { get; set; }
    public int BetweenButtonsGap { get; set; }
    public int EditCoordinatesButtonWidth { get; set; }
    public int LayerButtonWidth { get; set; }
    public int BrowserButtonWidth { get; set; }
    public int TopRowBottomGap { get; set; }
    public int StatusBottomGap { get; set; }
    public int MinimumContentWidth { get; set; }
    public int MinimumMapHeight { get; set; }

    public string LatLabelText { get; set; } = string.Empty;
    public string LngLabelText { get; set; } = string.Empty;
    /// <summary>
    /// The default "0.000000" is a .NET custom numeric format with six decimal places; for example,
    /// 12.5 shows as 12.500000.
    /// </summary>
    public string LatLngDisplayFormat { get; set; } = string.Empty;
    public string StatusFontFamily { get; set; } = string.Empty;
    public float StatusFontSize { get; set; }
    public string TitleOverlayName { get; set; } = string.Empty;
    public string TitleOverlayText { get; set; } = string.Empty;
    public string TitleOverlayFontFamily { get; set; } = string.Empty;
    public float TitleOverlayFontSize { get; set; }
    public int TitleOverlayX { get; set; }
    public int TitleOverlayY { get; set; }

    public string DefaultStatusText { get; set; } = string.Empty;
    public string BrowserButtonText { get; set; } = string.Empty;
    public string EditCoordinatesButtonText { get; set; } = string.Empty;
    public string DoneCoordinatesButtonText { get; set; } = string.Empty;
    public string EditCoordinatesStatusText { get; set; } = string.Empty;
    public string LayerMapButtonText { get; set; } = string.Empty;
    public string LayerTerrainButtonText { get; set; } = string.Empty;
    public string LayerSatelliteButtonText { get; set; } = string.Empty;
    public string InteractiveMapEnabledText { get; set; } = string.Empty;
    public string NoCurrentSpecimenText { get; set; } = string.Empty;
    public string NoCachedMapText { get; set; } = string.Empty;
    /// <summary>
    /// The default of each text named ...Format holds one {0} slot for a value.
    /// </summary>
    public string NoCachedMapWithReasonFormat { get; set; } = string.Empty;
    public string CachedOfflineMapFormat { get; set; } = string.Empty;
    public string AutoSavingStatusText { get; set; } = string.Empty;
    public string AutoSaveSuccessFormat { get; set; } = string.Empty;
    public string AutoSaveErrorFormat { get; set; } = string.Empty;
    public string BrowserErrorFormat { get; set; } = string.Empty;
    public string MapPreviewErrorFormat { get; set; } = string.Empty;
    public string InventoryNumberMissingMessage { get; set; } = string.Empty;

    /// <summary>
    /// Replaced only when out of range. Since 0 is a valid value, an unset position stays at 0,0.
    /// </summary>
    public double DefaultLatitude { get; set; }
    public double DefaultLongitude { get; set; }
    /// <summary>
    /// Kept only in the range 1 to 20; both 0 and 25 become 13.
    /// </summary>
    public int FixedZoom { get; set; }
    /// <summary>
    /// The four limits are checked as a latitude pair and a longitude pair. A pair that is
    /// reversed, equal or beyond the globe is reset as a whole.
    /// </summary>
    public double MinimumLatitude { get; set; }
    public double MaximumLatitude { get; set; }
    public double MinimumLongitude { get; set; }
    public double MaximumLongitude { get; set; }

    public string LayerMapKey { get; set; } = string.Empty;
    public string LayerTerrainKey { get; set; } = string.Empty;
    public string LayerSatelliteKey { get; set; } = string.Empty;
    public string MapClickPrefix { get; set; } = string.Empty;
    public string SetLayerMapMessage { get; set; } = string.Empty;
    public string SetLayerTerrainMessage { get; set; } = string.Empty;
    public string SetLayerSatelliteMessage { get; set; } = string.Empty;
    /// <summary>
    /// In the default template, {0} and {1} are the center, {2} the zoom and {3} the basemap name.
    /// The GoogleMaps...Param texts below give the defaults for that basemap name.
    /// </summary>
    public string ExternalBrowserUrlFormat { get; set; } = string.Empty;
    public string GoogleMapsMapParam { get; set; } = string.Empty;
    public string GoogleMapsTerrainParam { get; set; } = string.Empty;
    public string GoogleMapsSatelliteParam { get; set; } = string.Empty;

    /// <summary>
    /// Values are in milliseconds; non-positive values get 250, 15000 and 1500.
    /// </summary>
    public int HoverCheckIntervalMs { get; set; }
    public int MapNavigationTimeoutMs { get; set; }
    public int MapCaptureDelayMs { get; set; }

    public string MapImageFileName { get; set; } = string.Empty;
    public string ProvenanceFolderName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable and untouched by ApplyDefaults, so a null stays null after loading.
    /// </summary>
    public string? BaseCollectionPath { get; set; }

    /// <summary>
    /// Every property of a new instance is blank or 0, so this yields all fallbacks. The latitude
    /// and longitude limits start equal at 0, so they are reset to the full -90..90 and -180..180
    /// ranges.
    /// </summary>
    public static MapControlSettings CreateDefault()
    {
        var settings = new MapControlSettings();
        settings.ApplyDefaults();
        return settings;
    }

    /// <summary>
    /// Gives every blank text and every non-positive size or delay its default. Coordinates,
    /// limits and the zoom are only replaced when they are out of range, so a loaded 0,0 stays.
    /// </summary>
    public void ApplyDefaults()
    {
        ControlName = Text(ControlName, "GpsMapControl2");
        ControlWidth = Positive(ControlWidth, 640);
        DefaultControlHeight = Positive(DefaultControlHeight, 420);
        Pad = Positive(Pad, 8);
        RowH = Positive(RowH, 24);
        LabelYOffset = Positive(LabelYOffset, 4);
        LatLabelToValueX = Positive(LatLabelToValueX, 32);
        LatValueWidth = Positive(LatValueWidth, 100);
        LatLngGap = Positive(LatLngGap, 12);
        LngLabelToValueX = Positive(LngLabelToValueX, 36);
        LngValueWidth = Positive(LngValueWidth, 100);
        ButtonsLeftGap = Positive(ButtonsLeftGap, 12);
        // Offsets may be 0, so a negative value is clamped to 0 rather than given a fallback: -5
        // becomes 0, and 3 stays 3.
        ButtonTopOffset = Math.Max(0, ButtonTopOffset);
        ButtonHeightExtra = Math.Max(0, ButtonHeightExtra);
        BetweenButtonsGap = Positive(BetweenButtonsGap, 6);
        EditCoordinatesButtonWidth = Positive(EditCoordinatesButtonWidth, 120);
        LayerButtonWidth = Positive(LayerButtonWidth, 90);
        BrowserButtonWidth = Positive(BrowserButtonWidth, 110);
        TopRowBottomGap = Positive(TopRowBottomGap, 6);
        StatusBottomGap = Positive(StatusBottomGap, 6);
        MinimumContentWidth = Positive(MinimumContentWidth, 300);
        MinimumMapHeight = Positive(MinimumMapHeight, 200);

        LatLabelText = Text(LatLabelText, "Lat:");
        LngLabelText = Text(LngLabelText, "Lng:");
        LatLngDisplayFormat = Text(LatLngDisplayFormat, "0.000000");
        StatusFontFamily = Text(StatusFontFamily, "Segoe UI");
        // Font sizes are floats and are checked inline. A value of 0 or less becomes 9 here and 10
        // for the title font below.
        StatusFontSize = StatusFontSize > 0 ? StatusFontSize : 9F;
        TitleOverlayName = Text(TitleOverlayName, "lbl_TitleOverlay");
        TitleOverlayText = Text(TitleOverlayText, "GPS coordinates");
        TitleOverlayFontFamily = Text(TitleOverlayFontFamily, "Segoe UI");
        TitleOverlayFontSize = TitleOverlayFontSize > 0 ? TitleOverlayFontSize : 10F;
        // The overlay position follows the offset rule: clamped at 0, with no fallback.
        TitleOverlayX = Math.Max(0, TitleOverlayX);
        TitleOverlayY = Math.Max(0, TitleOverlayY);

        DefaultStatusText = Text(DefaultStatusText, "Ready.");
        BrowserButtonText = Text(BrowserButtonText, "Open in browser");
        EditCoordinatesButtonText = Text(EditCoordinatesButtonText, "Edit coordinates");
        DoneCoordinatesButtonText = Text(DoneCoordinatesButtonText, "Done");
        EditCoordinatesStatusText = Text(EditCoordinatesStatusText, "Type the coordinates or click the map, then press Done.");
        LayerMapButtonText = Text(LayerMapButtonText, "Map");
        LayerTerrainButtonText = Text(LayerTerrainButtonText, "Terrain");
        LayerSatelliteButtonText = Text(LayerSatelliteButtonText, "Satellite");
        InteractiveMapEnabledText = Text(InteractiveMapEnabledText, "Interactive map enabled. Click the map to set the position.");
        NoCurrentSpecimenText = Text(NoCurrentSpecimenText, "No current specimen.");
        NoCachedMapText = Text(NoCachedMapText, "No cached map image.");
        NoCachedMapWithReasonFormat = Text(NoCachedMapWithReasonFormat, "No cached map image: {0}");
        CachedOfflineMapFormat = Text(CachedOfflineMapFormat, "Cached offline map: {0}");
        AutoSavingStatusText = Text(AutoSavingStatusText, "Position picked on the map; saving…");
        AutoSaveSuccessFormat = Text(AutoSaveSuccessFormat, "Map image saved: {0}");
        AutoSaveErrorFormat = Text(AutoSaveErrorFormat, "The map image could not be saved: {0}");
        BrowserErrorFormat = Text(BrowserErrorFormat, "The browser could not be opened: {0}");
        MapPreviewErrorFormat = Text(MapPreviewErrorFormat, "Map preview error: {0}");
        InventoryNumberMissingMessage = Text(InventoryNumberMissingMessage, "The record has no source file name, so its map folder is unknown.");

        // A value exactly at -90, 90, -180 or 180 counts as in range and is kept.
        if (DefaultLatitude is < -90 or > 90)
            DefaultLatitude = 0;
        if (DefaultLongitude is < -180 or > 180)
            DefaultLongitude = 0;
        FixedZoom = FixedZoom is >= 1 and <= 20 ? FixedZoom : 13;
        // Example: loaded limits 10 and 5 are reversed, so they become -90 and 90. Limits -10 and
        // 95 are also reset, because 95 exceeds 90. Equal limits such as 0 and 0 are reset too.
        if (MinimumLatitude >= MaximumLatitude || MinimumLatitude < -90 || MaximumLatitude > 90)
        {
            MinimumLatitude = -90;
            MaximumLatitude = 90;
        }

        // Same rule for longitude, checked against ±180.
        if (MinimumLongitude >= MaximumLongitude || MinimumLongitude < -180 || MaximumLongitude > 180)
        {
            MinimumLongitude = -180;
            MaximumLongitude = 180;
        }

        LayerMapKey = Text(LayerMapKey, "map");
        LayerTerrainKey = Text(LayerTerrainKey, "terrain");
        LayerSatelliteKey = Text(LayerSatelliteKey, "sat");
        MapClickPrefix = Text(MapClickPrefix, "MAP_CLICK|");
        SetLayerMapMessage = Text(SetLayerMapMessage, "SET_LAYER_MAP");
        SetLayerTerrainMessage = Text(SetLayerTerrainMessage, "SET_LAYER_TERRAIN");
        SetLayerSatelliteMessage = Text(SetLayerSatelliteMessage, "SET_LAYER_SATELLITE");
        ExternalBrowserUrlFormat = Text(ExternalBrowserUrlFormat, "https://www.google.com/maps/@?api=1&map_action=map&center={0},{1}&zoom={2}&basemap={3}");
        GoogleMapsMapParam = Text(GoogleMapsMapParam, "roadmap");
        GoogleMapsTerrainParam = Text(GoogleMapsTerrainParam, "terrain");
        GoogleMapsSatelliteParam = Text(GoogleMapsSatelliteParam, "satellite");

        HoverCheckIntervalMs = Positive(HoverCheckIntervalMs, 250);
        MapNavigationTimeoutMs = Positive(MapNavigationTimeoutMs, 15000);
        MapCaptureDelayMs = Positive(MapCaptureDelayMs, 1500);

        MapImageFileName = Text(MapImageFileName, "GpsMap.png");
        ProvenanceFolderName = Text(ProvenanceFolderName, "Provenance");
    }

    /// <summary>
    /// Whitespace-only text counts as blank, so "  " also gets the fallback. The ! only quiets the
    /// nullable check after IsNullOrWhiteSpace.
    /// </summary>
    private static string Text(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    /// <summary>
    /// Zero counts as missing: Positive(0, 8) gives 8, and Positive(12, 8) gives 12.
    /// </summary>
    private static int Positive(int value, int fallback) => value > 0 ? value : fallback;
}

/*
 * Options page that shows screen-saver settings in a PropertyGrid through a private wrapper
 * object. The wrapper's properties read and write same-named properties of the settings object by
 * reflection. Each wrapper property supplies a default when the setting is missing or has another
 * type. On write it clamps the value, writes it straight through and then calls the dirty
 * callback. Because edits take effect immediately, Apply has nothing to do and there is no
 * separate load step.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using CalteMex.UI;

namespace CalteMex.GeneralSettings2
{
    internal sealed class ScreenSaverPage : IOptionsPage
    {
        private readonly object _settings;
        private readonly Action _dirty;
        private readonly PropertyGrid _pg = new PropertyGrid();

        public ScreenSaverPage(object settings, Action dirty)
        {
            _settings = settings;
            _dirty = dirty;
            // The grid shows the wrapper's public properties, grouped and labelled by their
            // Category and DisplayName attributes.
            _pg.SelectedObject = new ScreenSaverSettings(_settings, _dirty);
        }

        public string Path => @"Environment\Screen saver";
        public string Title => "Screen saver";
        public string Description => "Settings controlling the mosaic screen saver.";
        public Control GetControl() => _pg;
        public void Apply() { /* PropertyGrid edits write through to _settings directly */ }

        private sealed class ScreenSaverSettings
        {
            private readonly object _settings;
            private readonly Action _dirty;

            public ScreenSaverSettings(object settings, Action dirty)
            {
                _settings = settings;
                _dirty = dirty;
            }

            /// <summary>
            /// Returns the fallback when the property is absent or its current value is not a boxed
            /// int.
            /// </summary>
            private int GetInt(string name, int fallback)
            {
                var p = _settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                var v = p?.GetValue(_settings);
                return v is int i ? i : fallback;
            }

            private void SetInt(string name, int value)
            {
                var p = _settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // Missing or read-only properties are skipped silently, and the dirty callback is
                // not raised for them.
                if (p == null || !p.CanWrite) return;
                p.SetValue(_settings, value);
                _dirty();
            }

            private bool GetBool(string name, bool fallback)
            {
                var p = _settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                var v = p?.GetValue(_settings);
                return v is bool b ? b : fallback;
            }

            private void SetBool(string name, bool value)
            {
                var p = _settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p == null || !p.CanWrite) return;
                p.SetValue(_settings, value);
                _dirty();
            }

            /// <summary>
            /// Wrapper property names double as the settings property names through nameof, so
            /// renaming one here changes which setting it reads and writes.
            /// </summary>
            [Category("Layout"), DisplayName("Grid Width")]
            public int ScreenSaverDimensionWidth
            {
                get => GetInt(nameof(ScreenSaverDimensionWidth), 3);
                // Values below 1 are raised to 1, so entering 0 or -3 stores 1. The default of 3
                // is shown only when the setting cannot be read.
                set => SetInt(nameof(ScreenSaverDimensionWidth), Math.Max(1, value));
            }

            [Category("Layout"), DisplayName("Grid Height")]
            public int ScreenSaverDimensionHeight
            {
                get => GetInt(nameof(ScreenSaverDimensionHeight), 6);
                set => SetInt(nameof(ScreenSaverDimensionHeight), Math.Max(1, value));
            }

            [Category("Content"), DisplayName("Discover Name")]
            public bool ScreenSaverDiscoverName
            {
                get => GetBool(nameof(ScreenSaverDiscoverName), true);
                set => SetBool(nameof(ScreenSaverDiscoverName), value);
            }

            [Category("Content"), DisplayName("Show Taxon")]
            public bool ScreenSaverTaxon
            {
                get => GetBool(nameof(ScreenSaverTaxon), true);
                set => SetBool(nameof(ScreenSaverTaxon), value);
            }

            [Category("Behavior"), DisplayName("Speed")]
            public int ScreenSaverSpeed
            {
                get => GetInt(nameof(ScreenSaverSpeed), 2);
                set => SetInt(nameof(ScreenSaverSpeed), Math.Max(1, value));
            }

            [Category("Behavior"), DisplayName("Sleep After (min)")]
            public int ScreenSaverSleepAfter
            {
                get => GetInt(nameof(ScreenSaverSleepAfter), 2);
                // Zero is allowed here, unlike the other numeric settings, so entering -5 stores
                // 0.
                set => SetInt(nameof(ScreenSaverSleepAfter), Math.Max(0, value));
            }
        }
    }
}

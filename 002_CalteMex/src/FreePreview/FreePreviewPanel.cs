/*
 * Builds a read-only two-column view of a record. ShowObject walks the object by reflection
 * through AppendObject, which flattens simple values into labelled rows, and LoadRows replaces the
 * grid's label controls with those rows. The banner and description come from the feature's
 * catalog definition at construction. ApplyResponsiveWidths caps label widths to the client width
 * so long text wraps. It runs after setup, after each load, on every resize, and once more,
 * posted, after the handle is created. When no rows result, a centred message takes the grid's
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CalteMex.Licensing;
using CalteMex.Theming;

namespace FreePreview;

/// <summary>
/// Displays a compact, read-only snapshot of the currently loaded
/// record without constructing the full-mode feature control.
/// </summary>
internal sealed class FreePreviewPanel : UserControl
{
    /// <summary>
    /// One flattened entry: a readable path label and its formatted text.
    /// </summary>
    private sealed record PreviewPropertyRow(string Field, string Value);

    /// <summary>
    /// Caps the rows gathered in one walk. AppendObject checks it before every addition, so a list
    /// never passes 60 entries.
    /// </summary>
    private const int MaxRows = 60;
    private const int HorizontalPadding = 18;
    /// <summary>
    /// Equals the absolute 150-pixel first column of _rows and is used to derive label and value
    /// widths.
    /// </summary>
    private const int FieldColumnWidth = 150;

    private readonly CalteMexFeature _feature;
    private readonly TableLayoutPanel _root = new();
    private readonly Label _banner = new();
    private readonly Label _description = new();
    private readonly Label _empty = new();
    private readonly Panel _scrollHost = new();
    private readonly TableLayoutPanel _rows = new();

    public FreePreviewPanel(
        CalteMexFeature feature)
    {
        _feature = feature;
        Dock = DockStyle.Fill;
        InitializeApplicationPreview();
        Resize += OnResize;
        // BeginInvoke needs a window handle, so the extra width pass is posted from here rather
        // than called in the constructor.
        HandleCreated += OnHandleCreated;
    }

    /// <summary>
    /// Reads simple public properties from a typed in-memory record and from
    /// simple collections contained directly within that record. This helper
    /// creates no workbook, document, file, or data-access object.
    /// </summary>
    public void ShowObject(
        Object record)
    {
        var p =
            new List<PreviewPropertyRow>();

        // The empty starting path means a record that is itself a simple value gets the label
        // "Value". Depth starts at 0.
        AppendObject(
            record,
            string.Empty,
            p,
            0);

        LoadRows(p);
    }

    private void InitializeApplicationPreview()
    {
        FeatureDefinition d =
            FeatureCatalog.Get(
                _feature);

        _root.Dock = DockStyle.Fill;
        _root.Padding = new Padding(8);
        _root.ColumnCount = 1;
        _root.RowCount = 3;
        _root.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 100f));
        _root.RowStyles.Add(
            new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(
            new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(
            new RowStyle(SizeType.Percent, 100f));
        _root.BackColor = Color.Transparent;
        ApplicationThemeManager.PreserveCustomAppearance(
            _root);

        _banner.AutoSize = true;
        _banner.Font =
            new Font(
                Font.FontFamily,
                9.25f,
                FontStyle.Bold);
        // Combines the feature's edition indicator with its catalog display name.
        _banner.Text =
            $"[{FeatureManager.GetEditionIndicator(_feature)}] FREE read-only preview — " +
            $"existing {d.DisplayName} data is visible; " +
            "editing controls are not loaded.";
        _banner.Margin =
            new Padding(0, 0, 0, 6);

        _description.AutoSize = true;
        _description.Text = d.Description;
        _description.Margin =
            new Padding(0, 0, 0, 8);

        _scrollHost.Dock = DockStyle.Fill;
        _scrollHost.AutoScroll = true;
        _scrollHost.BackColor = Color.Transparent;
        _scrollHost.Padding = Padding.Empty;
        ApplicationThemeManager.PreserveCustomAppearance(_scrollHost);

        _rows.AutoSize = true;
        _rows.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _rows.ColumnCount = 2;
        _rows.RowCount = 0;
        _rows.Dock = DockStyle.Top;
        _rows.Margin = Padding.Empty;
        _rows.Padding = Padding.Empty;
        _rows.BackColor = Color.Transparent;
        _rows.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 150f));
        _rows.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 100f));
        ApplicationThemeManager.PreserveCustomAppearance(
            _rows);

        // _empty fills the same scroll host as _rows. Whichever was brought to front last is the
        // one on top.
        _empty.Dock = DockStyle.Fill;
        _empty.TextAlign =
            ContentAlignment.MiddleCenter;
        _empty.ForeColor =
            SystemColors.GrayText;
        _empty.BackColor = Color.Transparent;
        _empty.Padding =
            new Padding(8);
        _empty.Text =
            "No saved data is recorded for this feature on the current specimen.";

        _scrollHost.Controls.Add(_rows);
        _scrollHost.Controls.Add(_empty);
        // Puts the empty message on top until the first LoadRows decides which to show.
        _empty.BringToFront();

        _root.Controls.Add(
            _banner, 0, 0);

        _root.Controls.Add(
            _description, 0, 1);

        _root.Controls.Add(
            _scrollHost, 0, 2);

        Controls.Add(_root);
        ApplyResponsiveWidths();
    }

    private void LoadRows(
        IReadOnlyList<PreviewPropertyRow> rows)
    {
        _rows.SuspendLayout();

        try
        {
            // Takes copies before clearing. Only column-0 labels own fonts created in LoadRows, so
            // only those fonts are gathered, and they are disposed after their labels. Value
            // labels keep the inherited font, which is not disposed.
            Control[] oldControls = _rows.Controls.Cast<Control>().ToArray();
            Font[] oldFonts = oldControls
                .Where(c => _rows.GetColumn(c) == 0)
                .Select(c => c.Font)
                .ToArray();
            _rows.Controls.Clear();
            foreach (Control control in oldControls)
                control.Dispose();
            foreach (Font font in oldFonts)
                font.Dispose();
            _rows.RowStyles.Clear();
            // RowCount and one AutoSize style per row are set to match the incoming list, so row i
            // holds field and value at columns 0 and 1.
            _rows.RowCount = rows.Count;

            for (int i = 0; i < rows.Count; i++)
            {
                PreviewPropertyRow row =
                    rows[i];

                _rows.RowStyles.Add(
                    new RowStyle(SizeType.AutoSize));

                // Each field label gets its own bold Font, which is released by the next LoadRows
                // call.
                var field = new Label
                {
                    AutoSize = true,
                    Text = row.Field,
                    Font = new Font(
                        Font,
                        FontStyle.Bold),
                    Margin = new Padding(
                        0, 3, 8, 6),
                    BackColor = Color.Transparent
                };

                var value = new Label
                {
                    AutoSize = true,
                    Text = row.Value,
                    Margin = new Padding(
                        0, 3, 0, 6),
                    BackColor = Color.Transparent
                };

                _rows.Controls.Add(field, 0, i);
                _rows.Controls.Add(value, 1, i);
            }
        }
        finally
        {
            // Layout resumes inside finally, so a failure while building rows cannot leave the
            // grid suspended.
            _rows.ResumeLayout(true);
        }

        // Exactly one of the grid and the empty message is visible. An empty list shows the
        // message.
        _rows.Visible = rows.Count > 0;
        _empty.Visible = rows.Count == 0;

        if (rows.Count > 0)
            _rows.BringToFront();
        else
            _empty.BringToFront();

        // New labels have no MaximumSize yet, so widths are applied again.
        ApplyResponsiveWidths();
    }

    private void ApplyResponsiveWidths()
    {
        // Returns early once disposed, since a resize or the posted call can still arrive.
        if (IsDisposed)
            return;

        // Usable width is the client width less 18, never below 180. For example, 500 gives 482,
        // and 150 gives 180.
        int width =
            Math.Max(
                180,
                ClientSize.Width - HorizontalPadding);

        _banner.MaximumSize =
            new Size(width, 0);

        _description.MaximumSize =
            new Size(width, 0);

        _empty.MaximumSize =
            new Size(width, 0);

        // The value column is width minus 150 minus 18, at least 120. With width 482 that is 314.
        int valueColumn =
            Math.Max(
                120,
                width - FieldColumnWidth - HorizontalPadding);

        foreach (Control control in _rows.Controls)
        {
            if (_rows.GetColumn(control) == 0)
            {
                // Field labels are capped at Max(90, 142), which always gives 142, leaving 8
                // pixels of the 150 column for the right margin.
                control.MaximumSize =
                    new Size(
                        Math.Max(
                            90,
                            FieldColumnWidth - 8),
                        0);
            }
            else
            {
                control.MaximumSize =
                    new Size(valueColumn, 0);
            }
        }

        // Forces layout so the new MaximumSize values rewrap text immediately.
        _root.PerformLayout();
        _rows.PerformLayout();
    }

    private static void AppendObject(
        Object? value,
        String path,
        List<PreviewPropertyRow> rows,
        int depth)
    {
        // Stops on null, a full row list, or depth above 5. Each collection item and each property
        // adds one level, so values nested more than five steps below the root are dropped.
        if (value == null ||
            rows.Count >= MaxRows ||
            depth > 5)
        {
            return;
        }

        Type t = value.GetType();

        // Simple values end the walk as one row. A value whose formatted text is blank adds
        // nothing.
        if (IsSimple(t))
        {
            string text = FormatValue(value);

            if (!String.IsNullOrWhiteSpace(text))
            {
                rows.Add(
                    new PreviewPropertyRow(
                        ToLabel(path),
                        text));
            }

            return;
        }

        // Each item is walked under a 1-based index segment. For example, the third item of
        // "Samples" gets the path "Samples.[3]". Only the first 20 items are visited.
        if (value is System.Collections.IEnumerable temporary &&
            value is not string)
        {
            int item = 0;

            foreach (Object? child in temporary)
            {
                if (rows.Count >= MaxRows)
                    break;

                if (item >= 20)
                    break;

                AppendObject(
                    child,
                    Qualify(
                        path,
                        $"[{item + 1}]"),
                    rows,
                    depth + 1);

                item++;
            }

            return;
        }

        // Reads public, readable, non-indexed instance properties in name order. A getter that
        // throws is skipped, and so is a null result.
        foreach (PropertyInfo property in
                 t.GetProperties(
                     BindingFlags.Public |
                     BindingFlags.Instance)
                 .Where(v =>
                     v.CanRead &&
                     v.GetIndexParameters().Length == 0)
                 .OrderBy(v => v.Name))
        {
            if (rows.Count >= MaxRows)
                return;

            Object? child;

            try
            {
                child = property.GetValue(value);
            }
            catch
            {
                continue;
            }

            if (child == null)
                continue;

            AppendObject(
                child,
                Qualify(
                    path,
                    property.Name),
                rows,
                depth + 1);
        }
    }

    /// <summary>
    /// Unwraps Nullable&lt;T&gt; first, so for example int? counts as simple. Primitive covers
    /// bool, char and the built-in numeric types.
    /// </summary>
    private static bool IsSimple(
        Type type)
    {
        Type t =
            Nullable.GetUnderlyingType(type) ?? type;

        return
            t.IsPrimitive ||
            t.IsEnum ||
            t == typeof(String) ||
            t == typeof(Decimal) ||
            t == typeof(DateTime) ||
            t == typeof(DateTimeOffset) ||
            t == typeof(Guid) ||
            t == typeof(TimeSpan);
    }

    /// <summary>
    /// Dates drop their time part, offsets keep minutes and zone, and bools read Yes or No.
    /// Everything else goes through Convert.ToString, trimmed, with null becoming an empty string.
    /// </summary>
    private static String FormatValue(Object input)
    {
        return input switch
        {
            DateTime value =>
                value.ToString(
                    "yyyy-MM-dd"),
            DateTimeOffset value =>
                value.ToString(
                    "yyyy-MM-dd HH:mm zzz"),
            bool value =>
                value ? "Yes" : "No",
            _ =>
                Convert.ToString(
                    input)?.Trim()
                ?? string.Empty
        };
    }

    /// <summary>
    /// Joins path segments with dots. For example, ("", "Name") gives "Name", and ("Site", "Name")
    /// gives "Site.Name".
    /// </summary>
    private static String Qualify(
        String prefix,
        String name) =>
        String.IsNullOrWhiteSpace(prefix)
            ? name
            : prefix + "." + name;

    /// <summary>
    /// Turns dots into " › " separators and inserts a space before each capital that follows a
    /// lowercase letter or digit. For example, "Site.SampleDate" becomes "Site › Sample Date".
    /// </summary>
    private static String ToLabel(String path)
    {
        if (String.IsNullOrWhiteSpace(path))
            return "Value";

        string temporary =
            path.Replace(".", " › ");

        return Regex.Replace(
            temporary,
            "(?<=[a-z0-9])([A-Z])",
            " $1");
    }

    private void OnResize(object? sender, EventArgs e)
    {
        ApplyResponsiveWidths();
    }

    private void OnHandleCreated(
        object? sender,
        EventArgs e)
    {
        // Posting defers the width pass until queued messages are processed, rather than running
        // it inside handle creation.
        BeginInvoke(
            new Action(ApplyResponsiveWidths));
    }
}

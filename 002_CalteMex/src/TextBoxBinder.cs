/*
 * Keeps WinForms controls in step with properties of a settings section held inside a root object.
 * Each Bind call turns a property expression into a compiled getter and setter, stored per control
 * in paired reader and applier dictionaries. Load copies section values into the controls and
 * never creates the section. Apply reads the controls back, creates the section if needed, writes
 * only the values that differ, and raises DataChanged once if anything was written. The _loading
 * flag links the two, so an Apply fired while Load is updating controls writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Generic binder that wires a small set of WinForms controls to properties on a TSection.
/// </summary>
public sealed class TextBoxBinder<TRoot, TSection> where TRoot : class where TSection : class, new()
{
    //---------------fields---------------

    private readonly Func<TRoot, TSection> _getSection;
    /// <summary>
    /// Called by EnsureSection with a freshly created section. It must attach that instance to the
    /// root so later calls to _getSection find it; otherwise each EnsureSection call would build
    /// another new section.
    /// </summary>
    private readonly Action<TRoot, TSection> _setSectionIfMissing;

    /// <summary>
    /// True only for the duration of Load, including when Load throws, because the finally block
    /// resets it. Apply returns immediately while it is set.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Each value kind uses a reader/applier pair keyed by control. Every Bind method fills both
    /// dictionaries together, so Load can walk the applier keys and index the matching reader
    /// directly. Readers take the section and never create it; appliers take the root and create
    /// the section through EnsureSection before setting the property.
    /// </summary>
    private readonly Dictionary<Control, Action<TRoot, string>> _textAppliers = new();
    private readonly Dictionary<Control, Func<TSection, string?>> _textReaders = new();

    private readonly Dictionary<Control, Action<TRoot, int?>> _intTextAppliers = new();
    private readonly Dictionary<Control, Func<TSection, int?>> _intTextReaders = new();

    private readonly Dictionary<Control, Action<TRoot, double?>> _doubleTextAppliers = new();
    private readonly Dictionary<Control, Func<TSection, double?>> _doubleTextReaders = new();

    /// <summary>
    /// TrackBar and NumericUpDown are keyed by their concrete types because Load and Apply use
    /// their Value, Minimum and Maximum rather than Text.
    /// </summary>
    private readonly Dictionary<TrackBar, Action<TRoot, int?>> _trackAppliers = new();
    private readonly Dictionary<TrackBar, Func<TSection, int?>> _trackReaders = new();

    private readonly Dictionary<NumericUpDown, Action<TRoot, int?>> _nudAppliers = new();
    private readonly Dictionary<NumericUpDown, Func<TSection, int?>> _nudReaders = new();

    private readonly Dictionary<NumericUpDown, Action<TRoot, double?>> _nudDoubleAppliers = new();
    private readonly Dictionary<NumericUpDown, Func<TSection, double?>> _nudDoubleReaders = new();

    private readonly Dictionary<Control, Action<TRoot, string>> _listTextAppliers = new();
    private readonly Dictionary<Control, Func<TSection, string?>> _listTextReaders = new();

    /// <summary>
    /// Raised when the user edits a bound control in a way that should cause immediate persistence.
    /// </summary>
    public event EventHandler? DataChanged;

    //---------------constructor---------------

    /// <summary>
    /// Creates a binder for a feature-owned settings model.
    /// </summary>
    public TextBoxBinder(Func<TRoot, TSection> getSection, Action<TRoot, TSection> setSectionIfMissing)
    {
        // Both delegates are checked here so that later calls can invoke them without null tests.
        _getSection = getSection ?? throw new ArgumentNullException(nameof(getSection));
        _setSectionIfMissing = setSectionIfMissing ?? throw new ArgumentNullException(nameof(setSectionIfMissing));
    }

    //---------------public methods---------------

    /// <summary>
    /// Returns the section object if present, otherwise null.
    /// Does not create defaults.
    /// </summary>
    public TSection? GetSection(TRoot root)
    {
        // Returns whatever the getter yields, which may be null. No section is created.
        if (root == null) throw new ArgumentNullException(nameof(root));
        return _getSection(root);
    }

    /// <summary>
    /// Returns the bound section object, creating a default instance if it is missing.
    /// </summary>
    public TSection GetOrCreateBoundSection(TRoot root)
    {
        // Unlike GetSection, this may change the root by attaching a new default section.
        if (root == null) throw new ArgumentNullException(nameof(root));
        return EnsureSection(root);
    }

    /// <summary>
    /// Binds a string property target on TSection to a WinForms control.
    /// Empty/whitespace input maps to null.
    /// </summary>
    public void Bind(TextBox tb, Expression<Func<TSection, string?>> propertyExpr)
        => BindText(tb, propertyExpr);

    /// <summary>
    /// ComboBox variants share the TextBox logic because only the control's Text is read and
    /// written.
    /// </summary>
    public void Bind(ComboBox cb, Expression<Func<TSection, string?>> propertyExpr)
        => BindText(cb, propertyExpr);

    /// <summary>
    /// Sparse numeric binding.
    /// Empty/invalid input maps to null.
    /// </summary>
    public void Bind(TextBox tb, Expression<Func<TSection, int?>> propertyExpr)
        => BindIntText(tb, propertyExpr);

    /// <summary>
    /// Text that does not parse as an integer is stored as null, so invalid input clears the
    /// property on the next Apply.
    /// </summary>
    public void Bind(ComboBox cb, Expression<Func<TSection, int?>> propertyExpr)
        => BindIntText(cb, propertyExpr);

    /// <summary>
    /// Sparse floating-point binding.
    /// Empty/invalid input maps to null.
    /// </summary>
    public void Bind(TextBox tb, Expression<Func<TSection, double?>> propertyExpr)
        => BindDoubleText(tb, propertyExpr);

    public void Bind(ComboBox cb, Expression<Func<TSection, double?>> propertyExpr)
        => BindDoubleText(cb, propertyExpr);

    /// <summary>
    /// Binds a numeric property target to a WinForms TrackBar.
    /// The TrackBar value is clamped to its configured Minimum/Maximum when loading.
    /// </summary>
    public void Bind(TrackBar trk, Expression<Func<TSection, int?>> propertyExpr)
        => BindTrackBar(trk, propertyExpr);

    /// <summary>
    /// The control's decimal Value is converted to and from the int property. Apply truncates any
    /// fraction, so 2.7 is stored as 2.
    /// </summary>
    public void Bind(NumericUpDown nud, Expression<Func<TSection, int?>> propertyExpr)
        => BindNumericUpDown(nud, propertyExpr);

    /// <summary>
    /// The double variant converts through decimal. Out-of-range values are handled in Load.
    /// </summary>
    public void Bind(NumericUpDown nud, Expression<Func<TSection, double?>> propertyExpr)
        => BindNumericUpDown(nud, propertyExpr);

    /// <summary>
    /// Sparse string binding for a bound List&lt;TItem&gt; element at a specific index.
    /// If the index does not exist, Apply() will grow the list as needed.
    /// Empty/whitespace input maps to null.
    /// </summary>
    public void BindListItem<TItem>(TextBox tb, Func<TSection, IList<TItem>> getList, int index,
        Expression<Func<TItem, string?>> itemPropertyExpr)
        where TItem : class, new()
    {
        // The index is checked once here. The closures below capture it, along with getList, for
        // every later Load and Apply.
        if (tb == null) throw new ArgumentNullException(nameof(tb));
        if (getList == null) throw new ArgumentNullException(nameof(getList));
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));

        // Rebinding the same TextBox replaces its earlier list binding instead of adding a second
        // one.
        _listTextAppliers.Remove(tb);
        _listTextReaders.Remove(tb);

        // The property must be a plain member access on TItem. MakeSetter builds the write side
        // for TItem, not for TSection.
        var prop = GetProperty(itemPropertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = itemPropertyExpr.Compile();
        var setter = MakeSetter<TItem>(prop);

        // Reader (no section creation)
        _listTextReaders[tb] = s =>
        {
            // A missing list or a short list reads as null, so Load shows a blank box and Apply
            // sees no difference while the box stays blank.
            var list = getList(s);
            if (list == null || list.Count <= index) return null;
            return getter(list[index]);
        };

        // Applier (creates section + grows list)
        _listTextAppliers[tb] = (r, value) =>
        {
            var s = EnsureSection(r);

            // A null list cannot be grown, so the applier throws instead of writing.
            var list = getList(s) ?? throw new InvalidOperationException("List getter returned null.");

            // Pads the list with default items up to the bound index. For example, with index 3
            // and a Count of 1, three new items are added at positions 1, 2 and 3 before item 3's
            // property is set.
            while (list.Count <= index)
                list.Add(new TItem());

            setter(list[index], value);
        };
    }

    //---------------private methods---------------

    private void BindText(Control ctrl, Expression<Func<TSection, string?>> propertyExpr)
    {
        if (ctrl == null) throw new ArgumentNullException(nameof(ctrl));

        // Removing before adding means a control rebound to another property keeps only its latest
        // binding.
        _textAppliers.Remove(ctrl);
        _textReaders.Remove(ctrl);

        // GetProperty rejects anything but a direct property access, such as a cast or a method
        // call, before any compilation happens.
        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        // The getter comes from the original expression. The setter is built separately from the
        // PropertyInfo because an expression tree cannot be assigned through directly.
        var getter = propertyExpr.Compile();
        var setter = MakeSetter<TSection>(prop);

        _textReaders[ctrl] = s => getter(s);
        _textAppliers[ctrl] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// Same pattern as BindText, but with the nullable int setter.
    /// </summary>
    private void BindIntText(Control ctrl, Expression<Func<TSection, int?>> propertyExpr)
    {
        if (ctrl == null) throw new ArgumentNullException(nameof(ctrl));

        _intTextAppliers.Remove(ctrl);
        _intTextReaders.Remove(ctrl);

        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = propertyExpr.Compile();
        var setter = MakeNullableIntSetter(prop);

        _intTextReaders[ctrl] = s => getter(s);
        _intTextAppliers[ctrl] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// Same pattern as BindText, but with the nullable double setter.
    /// </summary>
    private void BindDoubleText(Control ctrl, Expression<Func<TSection, double?>> propertyExpr)
    {
        if (ctrl == null) throw new ArgumentNullException(nameof(ctrl));

        _doubleTextAppliers.Remove(ctrl);
        _doubleTextReaders.Remove(ctrl);

        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = propertyExpr.Compile();
        var setter = MakeNullableDoubleSetter(prop);

        _doubleTextReaders[ctrl] = s => getter(s);
        _doubleTextAppliers[ctrl] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// The value is clamped to the TrackBar range only in Load; the stored property is never
    /// clamped.
    /// </summary>
    private void BindTrackBar(TrackBar trk, Expression<Func<TSection, int?>> propertyExpr)
    {
        if (trk == null) throw new ArgumentNullException(nameof(trk));

        _trackAppliers.Remove(trk);
        _trackReaders.Remove(trk);

        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = propertyExpr.Compile();
        var setter = MakeNullableIntSetter(prop);

        _trackReaders[trk] = s => getter(s);
        _trackAppliers[trk] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// Same pattern as the other Bind methods, but keyed by NumericUpDown in the int dictionaries.
    /// </summary>
    private void BindNumericUpDown(NumericUpDown nud, Expression<Func<TSection, int?>> propertyExpr)
    {
        if (nud == null) throw new ArgumentNullException(nameof(nud));

        _nudAppliers.Remove(nud);
        _nudReaders.Remove(nud);

        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = propertyExpr.Compile();
        var setter = MakeNullableIntSetter(prop);

        _nudReaders[nud] = s => getter(s);
        _nudAppliers[nud] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// The double overload has its own dictionaries, so one NumericUpDown could have both an int
    /// and a double binding.
    /// </summary>
    private void BindNumericUpDown(NumericUpDown nud, Expression<Func<TSection, double?>> propertyExpr)
    {
        if (nud == null) throw new ArgumentNullException(nameof(nud));

        _nudDoubleAppliers.Remove(nud);
        _nudDoubleReaders.Remove(nud);

        var prop = GetProperty(propertyExpr);

        if (!prop.CanWrite)
            throw new InvalidOperationException($"{prop.Name} is not writable.");

        var getter = propertyExpr.Compile();
        var setter = MakeNullableDoubleSetter(prop);

        _nudDoubleReaders[nud] = s => getter(s);
        _nudDoubleAppliers[nud] = (r, value) =>
        {
            var s = EnsureSection(r);
            setter(s, value);
        };
    }

    /// <summary>
    /// Pulls values from the settings model into the bound controls.
    /// Does not create a section if missing.
    /// </summary>
    public void Load(TRoot root)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));

        // Setting Text or Value below can raise control events. While this flag is set, any Apply
        // they trigger returns without writing.
        _loading = true;
        try
        {
            // Read once. When it is null, text controls are blanked, while track bars and numeric
            // controls keep their current values.
            var s = _getSection(root);

            // Text
            foreach (var kv in _textAppliers)
            {
                var value = s == null ? "" : (_textReaders[kv.Key](s) ?? "");
                SetText(kv.Key, value);
            }

            // Sparse Int -> blank if null
            foreach (var kv in _intTextAppliers)
            {
                var value = s == null ? null : _intTextReaders[kv.Key](s);
                // Formatted with the current culture. ParseNullableInt tries the current culture
                // first, so the text reads back as the same value.
                SetText(kv.Key, value is int i ? i.ToString(System.Globalization.CultureInfo.CurrentCulture) : "");
            }

            // Sparse Double -> blank if null
            foreach (var kv in _doubleTextAppliers)
            {
                var value = s == null ? null : _doubleTextReaders[kv.Key](s);
                SetText(kv.Key, value is double d ? d.ToString(System.Globalization.CultureInfo.CurrentCulture) : "");
            }

            // List item text
            foreach (var kv in _listTextAppliers)
            {
                var value = s == null ? "" : (_listTextReaders[kv.Key](s) ?? "");
                SetText(kv.Key, value);
            }

            // Track bar
            foreach (var kv in _trackAppliers)
            {
                // With no section or no stored value, the TrackBar is left unchanged instead of
                // being reset.
                if (s == null) continue;
                var t = _trackReaders[kv.Key](s);
                if (t == null) continue;

                // Clamps into the control's range, because assigning an out-of-range Value to a
                // TrackBar throws. For example, with Minimum 0 and Maximum 10, a stored 15 shows
                // as 10.
                var v = Math.Max(kv.Key.Minimum, Math.Min(kv.Key.Maximum, t.Value));
                if (kv.Key.Value != v) kv.Key.Value = v;
            }

            // Numeric up/down
            foreach (var kv in _nudAppliers)
            {
                if (s == null) continue;
                int? val = _nudReaders[kv.Key](s);

                // A null int is shown as Minimum. The next Apply then compares null with Minimum,
                // finds a difference and stores Minimum.
                if (val == null)
                {
                    var min = kv.Key.Minimum;
                    if (kv.Key.Value != min) kv.Key.Value = min;
                    continue;
                }

                var v = (decimal)val.Value;
                if (v < kv.Key.Minimum) v = kv.Key.Minimum;
                if (v > kv.Key.Maximum) v = kv.Key.Maximum;

                if (kv.Key.Value != v) kv.Key.Value = v;
            }

            // NumericUpDown double
            foreach (var kv in _nudDoubleAppliers)
            {
                if (s == null) continue;
                double? val = _nudDoubleReaders[kv.Key](s);

                if (val == null)
                {
                    var min = kv.Key.Minimum;
                    if (kv.Key.Value != min) kv.Key.Value = min;
                    continue;
                }

                decimal v;
                try
                {
                    // Convert.ToDecimal throws for NaN, infinities and values outside decimal's
                    // range. For example, 1e30 fails here and falls back to Minimum.
                    v = Convert.ToDecimal(val.Value);
                }
                catch
                {
                    v = kv.Key.Minimum;
                }

                // Clamped again after conversion, because a convertible value can still fall
                // outside the control's range.
                if (v < kv.Key.Minimum) v = kv.Key.Minimum;
                if (v > kv.Key.Maximum) v = kv.Key.Maximum;

                if (kv.Key.Value != v) kv.Key.Value = v;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Assigns only when the text differs by ordinal comparison, so unchanged controls are not
    /// written.
    /// </summary>
    private static void SetText(Control c, string text)
    {
        if (!string.Equals(c.Text, text, StringComparison.Ordinal))
            c.Text = text;
    }

    /// <summary>
    /// Pulls values from bound controls into the settings model.
    /// Creates the section if it is missing; writes values only where a difference is detected.
    /// </summary>
    public void Apply(TRoot root)
    {
        // Nothing is read while Load is populating controls, and a null root is ignored instead of
        // throwing.
        if (_loading || root == null) return;

        var dirty = false;
        // Created before any comparison, so each Apply that gets past the guard attaches a section
        // even when no value differs.
        var section = EnsureSection(root);

        // Text (null when blank)
        foreach (var kv in _textAppliers)
        {
            // Text is trimmed before comparing, so "  abc " and "abc" both store "abc", and blank
            // text stores null.
            var ui = NullIfWhiteSpace(kv.Key.Text);

            // TryGetValue tolerates a missing reader by treating the stored value as null.
            _textReaders.TryGetValue(kv.Key, out var getJson);
            var stored = getJson == null ? null : getJson(section);
            if (!string.Equals(stored, ui, StringComparison.Ordinal))
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Int sparse
        foreach (var kv in _intTextAppliers)
        {
            // Unparsable text becomes null, so "abc" in an int box clears the stored value.
            int? ui = ParseNullableInt(kv.Key.Text);

            _intTextReaders.TryGetValue(kv.Key, out var getJson);
            int? stored = getJson == null ? null : getJson(section);
            if (stored != ui)
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Double sparse
        foreach (var kv in _doubleTextAppliers)
        {
            double? ui = ParseNullableDouble(kv.Key.Text);

            _doubleTextReaders.TryGetValue(kv.Key, out var getJson);
            double? stored = getJson == null ? null : getJson(section);
            if (stored != ui)
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // List item text (grows the list only when a meaningful difference exists)
        foreach (var kv in _listTextAppliers)
        {
            // A blank box beside a missing item compares null with null, so the list is not grown.
            var ui = NullIfWhiteSpace(kv.Key.Text);

            _listTextReaders.TryGetValue(kv.Key, out var getJson);
            var stored = getJson == null ? null : getJson(section);

            if (!string.Equals(stored, ui, StringComparison.Ordinal))
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Track bar (int)
        foreach (var kv in _trackAppliers)
        {
            int? ui = kv.Key.Value;

            _trackReaders.TryGetValue(kv.Key, out var getJson);
            int? stored = getJson == null ? null : getJson(section);

            if (stored != ui)
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Numeric up/down (int)
        foreach (var kv in _nudAppliers)
        {
            // The decimal-to-int cast drops the fraction, so a control showing 3.9 compares and
            // stores 3.
            int? ui = (int)kv.Key.Value;

            _nudReaders.TryGetValue(kv.Key, out var getJson);
            int? stored = getJson == null ? null : getJson(section);

            if (stored != ui)
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Numeric up/down (double)
        foreach (var kv in _nudDoubleAppliers)
        {
            // Compared by exact double equality after converting the decimal Value.
            double? ui = (double)kv.Key.Value;

            _nudDoubleReaders.TryGetValue(kv.Key, out var getJson);
            double? stored = getJson == null ? null : getJson(section);

            if (stored != ui)
            {
                kv.Value(root, ui);
                dirty = true;
            }
        }

        // Raised once per Apply, however many values changed, and only after all of them have been
        // written.
        if (dirty)
            DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared by every applier and by Apply itself, so a missing section is created in one place
    /// only.
    /// </summary>
    private TSection EnsureSection(TRoot root)
    {
        var s = _getSection(root);
        if (s != null) return s;

        // The new instance is returned even if the callback does not store it. Callers then write
        // into that instance directly.
        s = new TSection();
        _setSectionIfMissing(root, s);

        return s;
    }

    /// <summary>
    /// Returns trimmed text, and null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfWhiteSpace(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static int? ParseNullableInt(string? s)
    {
        s = NullIfWhiteSpace(s);
        if (s == null) return null;

        // NumberStyles.Integer allows surrounding whitespace and a leading sign. Values outside
        // the int range fail both parses and give null.
        if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out var a))
            return a;

        // The invariant retry accepts input written with invariant sign conventions that the
        // current culture rejects.
        if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var b))
            return b;

        return null;
    }

    private static double? ParseNullableDouble(string? s)
    {
        s = NullIfWhiteSpace(s);
        if (s == null) return null;

        // Group separators are allowed only in the last two attempts. In a culture whose decimal
        // separator is a period and whose grouping is a comma, "1,234.5" fails both group-free
        // parses and is read as 1234.5 by a grouped parse.
        const System.Globalization.NumberStyles styles =
            System.Globalization.NumberStyles.AllowLeadingWhite |
            System.Globalization.NumberStyles.AllowTrailingWhite |
            System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint |
            System.Globalization.NumberStyles.AllowThousands |
            System.Globalization.NumberStyles.AllowExponent;

        const System.Globalization.NumberStyles noGroups =
            styles & ~System.Globalization.NumberStyles.AllowThousands;

        // The current culture comes first, then the invariant culture, both without group
        // separators; grouped input is tried last. For example, with a culture whose decimal
        // separator is a comma, "1,5" is read as 1.5.
        if (double.TryParse(s, noGroups, System.Globalization.CultureInfo.CurrentCulture, out var a))
            return a;

        if (double.TryParse(s, noGroups, System.Globalization.CultureInfo.InvariantCulture, out var b))
            return b;

        if (double.TryParse(s, styles, System.Globalization.CultureInfo.CurrentCulture, out var c))
            return c;

        if (double.TryParse(s, styles, System.Globalization.CultureInfo.InvariantCulture, out var d))
            return d;

        return null;
    }

    //---------------reflection---------------

    private static PropertyInfo GetProperty(LambdaExpression expr)
    {
        // Accepts only a direct member access whose member is a property. A field access, or a
        // body wrapped in a conversion, reaches the throw below.
        if (expr.Body is MemberExpression me && me.Member is PropertyInfo pi)
            return pi;
        throw new ArgumentException("Expression must be a property access.");
    }

    /// <summary>
    /// Compiled once per binding into a delegate equivalent to (t, v) =&gt; t.Prop = v.
    /// Expression.Assign requires the property type to accept a string.
    /// </summary>
    private static Action<TTarget, string?> MakeSetter<TTarget>(PropertyInfo pi)
    {
        var t = Expression.Parameter(typeof(TTarget), "t");
        var v = Expression.Parameter(typeof(string), "v");

        var assignTarget = Expression.Property(t, pi);
        var assign = Expression.Assign(assignTarget, v);

        return Expression.Lambda<Action<TTarget, string?>>(assign, t, v).Compile();
    }

    // Nullable int? setter to match Expression<Func<TSection,int?>>
    private static Action<TSection, int?> MakeNullableIntSetter(PropertyInfo pi)
    {
        var s = Expression.Parameter(typeof(TSection), "s");
        var v = Expression.Parameter(typeof(int?), "v");

        // The property must be declared on TSection or a base of it for Expression.Property to
        // accept the parameter.
        var target = Expression.Property(s, pi);

        // Assign requires the property type to match int? exactly, which the int? binding
        // expression already ensures.
        var assign = Expression.Assign(target, v);
        return Expression.Lambda<Action<TSection, int?>>(assign, s, v).Compile();
    }

    private static Action<TSection, double?> MakeNullableDoubleSetter(PropertyInfo pi)
    {
        var s = Expression.Parameter(typeof(TSection), "s");
        var v = Expression.Parameter(typeof(double?), "v");

        var target = Expression.Property(s, pi);

        // Same construction as the int setter, but typed for double? properties.
        var assign = Expression.Assign(target, v);
        return Expression.Lambda<Action<TSection, double?>>(assign, s, v).Compile();
    }
}

/*
 * Wraps a value behind a getter and an optional setter and builds a tree over an object graph on
 * demand. CreateRoot makes a read-only root, and GetChildren makes child nodes from JSON object
 * properties, dictionary entries or public properties. Each child closes over its live parent
 * container, so reads and writes reach the underlying data rather than a copy. Type and text
 * queries use the current runtime value and fall back to the declared type when the value is null.
 * Conversion failures during writes are swallowed and leave the target unchanged.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace PhoneScanner;

internal sealed class DataNode
{
    /// <summary>
    /// Runs on every read, so the node reflects the container's current state each time it is
    /// queried.
    /// </summary>
    private readonly Func<object?> _getter;
    /// <summary>
    /// Null marks a read-only node; the root and every JSON child are built without one.
    /// </summary>
    private readonly Action<object?>? _setter;

    public string Name { get; }
    /// <summary>
    /// This is the declared type captured at creation. GetValueType prefers the runtime type and
    /// uses this only when the value is null.
    /// </summary>
    public Type ValueType { get; }
    public DataNode? Parent { get; }
    public bool CanWrite => _setter is not null;

    private DataNode(string name, Type valueType, Func<object?> getter, Action<object?>? setter, DataNode? parent)
    {
        Name = name;
        ValueType = valueType;
        _getter = getter;
        _setter = setter;
        Parent = parent;
    }

    public static DataNode CreateRoot(object instance)
    {
        if (instance is null)
        {
            throw new ArgumentNullException(nameof(instance));
        }

        // The lambda closes over the instance, so the root always returns that same object and has
        // no setter.
        return new DataNode("Root", instance.GetType(), () => instance, null, null);
    }

    public object? GetValue()
    {
        return _getter();
    }

    /// <summary>
    /// A property declared as object that currently holds an int reports int; a JSON number such as
    /// 2.5 reports double.
    /// </summary>
    public Type GetValueType()
    {
        object? value = GetValue();
        if (value is null)
        {
            return ValueType;
        }

        if (value is JsonElement json)
        {
            return GetJsonType(json);
        }

        return value.GetType();
    }

    /// <summary>
    /// Invariant culture keeps 1.5 as "1.5" under any current culture. JSON strings are unquoted,
    /// while objects and arrays come back as raw JSON text.
    /// </summary>
    public string GetValueText()
    {
        object? value = GetValue();
        if (value is null)
        {
            return string.Empty;
        }

        if (value is JsonElement json)
        {
            return json.ValueKind switch
            {
                JsonValueKind.String => json.GetString() ?? string.Empty,
                JsonValueKind.Number => json.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => string.Empty,
                _ => json.ToString(),
            };
        }

        if (value is IFormattable formattable)
        {
            return formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The checks run from cheapest to broadest. A JSON number such as 1 falls through to
    /// Convert.ToBoolean, which throws because JsonElement is not IConvertible, so the result is
    /// false. A boxed int 1 converts to true.
    /// </summary>
    public bool GetValueAsBool()
    {
        object? value = GetValue();
        if (value is bool b)
        {
            return b;
        }

        if (value is JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (json.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (json.ValueKind == JsonValueKind.String && bool.TryParse(json.GetString(), out bool parsedJson))
            {
                return parsedJson;
            }
        }

        if (value is null)
        {
            return false;
        }

        if (value is string text && bool.TryParse(text, out bool parsedText))
        {
            return parsedText;
        }

        // This covers values whose ToString yields "True" or "false", matched case-insensitively.
        if (bool.TryParse(value.ToString(), out bool parsedGeneric))
        {
            return parsedGeneric;
        }

        try
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether a node should expand. JSON arrays count as leaves, and so does a dictionary
    /// whose values are all simple. Any other non-simple object, including lists, counts as
    /// complex.
    /// </summary>
    public bool IsComplex
    {
        get
        {
            object? value = GetValue();
            if (value is null)
            {
                return false;
            }

            if (value is JsonElement json)
            {
                return json.ValueKind == JsonValueKind.Object;
            }

            if (IsSimpleType(Nullable.GetUnderlyingType(GetValueType()) ?? GetValueType()))
            {
                return false;
            }

            if (value is IDictionary dict)
            {
                return HasComplexDictionaryValue(dict);
            }

            return true;
        }
    }

    /// <summary>
    /// Lazy iterator: the value is re-read on each enumeration. Dictionaries are checked before
    /// reflection, so their entries become children instead of properties such as Count or Keys.
    /// </summary>
    public IEnumerable<DataNode> GetChildren()
    {
        object? value = GetValue();
        if (value is null)
        {
            yield break;
        }

        if (value is JsonElement json)
        {
            foreach (DataNode child in GetChildrenFromJson(json))
            {
                yield return child;
            }

            yield break;
        }

        if (value is IDictionary dict)
        {
            foreach (DataNode child in GetChildrenFromDictionary(dict))
            {
                yield return child;
            }

            yield break;
        }

        foreach (DataNode child in GetChildrenFromObject(value))
        {
            yield return child;
        }
    }

    /// <summary>
    /// Writes only when the current type is string; a string sent to an int node is silently
    /// ignored.
    /// </summary>
    public void SetString(string value)
    {
        if (_setter is null)
        {
            return;
        }

        // Unwraps Nullable so a node declared as bool? or string-typed compares as its underlying
        // type.
        Type targetType = Nullable.GetUnderlyingType(GetValueType()) ?? GetValueType();
        if (targetType == typeof(string))
        {
            _setter(value);
        }
    }

    public void SetBool(bool value)
    {
        if (_setter is null)
        {
            return;
        }

        Type targetType = Nullable.GetUnderlyingType(GetValueType()) ?? GetValueType();
        if (targetType == typeof(bool))
        {
            _setter(value);
        }
    }

    /// <summary>
    /// Converts to the numeric target first; for example, "42" on an int node stores 42. Other
    /// types pass through unchanged. A failed conversion such as "abc" to int is swallowed and
    /// leaves the value as it was.
    /// </summary>
    public void SetValue(object value)
    {
        if (_setter is null)
        {
            return;
        }

        Type targetType = Nullable.GetUnderlyingType(GetValueType()) ?? GetValueType();
        try
        {
            if (targetType == typeof(int))
            {
                _setter(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(double))
            {
                _setter(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(float))
            {
                _setter(Convert.ToSingle(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(decimal))
            {
                _setter(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                return;
            }

            _setter(value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Skips type checks and conversion. A dictionary child stores the object exactly as given, and
    /// a property child still goes through SetPropertyValue.
    /// </summary>
    public void SetRawValue(object value)
    {
        _setter?.Invoke(value);
    }

    private IEnumerable<DataNode> GetChildrenFromJson(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (JsonProperty prop in json.EnumerateObject())
        {
            // Copied into a local so that each closure captures its own element.
            JsonElement localValue = prop.Value;
            string name = prop.Name;
            Type childType = GetJsonType(localValue);
            yield return new DataNode(name, childType, () => localValue, null, this);
        }
    }

    private IEnumerable<DataNode> GetChildrenFromDictionary(IDictionary dict)
    {
        foreach (DictionaryEntry entry in dict)
        {
            // Entries whose key text is null or whitespace get no node.
            string? keyText = entry.Key?.ToString();
            if (string.IsNullOrWhiteSpace(keyText))
            {
                continue;
            }

            // A null value is given the string type, so SetString can still write to that entry.
            Type childType = entry.Value?.GetType() ?? typeof(string);
            object? localKey = entry.Key;
            // The getter indexes the dictionary again on each read, so replaced entries show
            // through. The setter writes back under the original key object.
            yield return new DataNode(keyText, childType, () => dict[localKey!], value => dict[localKey!] = value, this);
        }
    }

    private IEnumerable<DataNode> GetChildrenFromObject(object raw)
    {
        // Keeps public, readable, non-indexer instance properties and hides those marked
        // Browsable(false). Sorting ignores case, so "alpha" lists before "Beta".
        IEnumerable<PropertyInfo> properties = raw.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(p => (p.GetCustomAttribute<System.ComponentModel.BrowsableAttribute>()?.Browsable ?? true))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase);

        foreach (PropertyInfo prop in properties)
        {
            PropertyInfo local = prop;
            string name = local.Name;
            Type type = local.PropertyType;
            // A setter is attached only when the property is writable, and it routes through
            // SetPropertyValue for conversion.
            yield return new DataNode(name, type, () => local.GetValue(raw), local.CanWrite ? value => SetPropertyValue(raw, local, value) : null, this);
        }
    }

    /// <summary>
    /// Returns true at the first value that is a JSON object or a non-simple type. Nulls and JSON
    /// arrays are skipped, and an empty dictionary yields false.
    /// </summary>
    private static bool HasComplexDictionaryValue(IDictionary dict)
    {
        foreach (DictionaryEntry entry in dict)
        {
            if (entry.Value is null)
            {
                continue;
            }

            if (entry.Value is JsonElement json)
            {
                if (json.ValueKind == JsonValueKind.Object)
                {
                    return true;
                }

                continue;
            }

            Type valueType = Nullable.GetUnderlyingType(entry.Value.GetType()) ?? entry.Value.GetType();
            if (!IsSimpleType(valueType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A number that fits Int32 maps to int, so 3 gives int, while 3.5 or 3000000000 gives double.
    /// Arrays report JsonElement, like objects, and Null or Undefined fall back to string.
    /// </summary>
    private static Type GetJsonType(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.True => typeof(bool),
            JsonValueKind.False => typeof(bool),
            JsonValueKind.Number => element.TryGetInt32(out _) ? typeof(int) : typeof(double),
            JsonValueKind.String => typeof(string),
            JsonValueKind.Object => typeof(JsonElement),
            JsonValueKind.Array => typeof(JsonElement),
            _ => typeof(string),
        };
    }

    /// <summary>
    /// Applies type-specific conversion before assigning through reflection, and any exception from
    /// conversion or SetValue is swallowed. Enums are parsed only from strings, with case-sensitive
    /// matching; other enum inputs go to the final raw assignment.
    /// </summary>
    private static void SetPropertyValue(object raw, PropertyInfo prop, object? value)
    {
        try
        {
            Type targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (value is null)
            {
                prop.SetValue(raw, null);
                return;
            }

            if (targetType.IsEnum && value is string enumText)
            {
                prop.SetValue(raw, Enum.Parse(targetType, enumText));
                return;
            }

            if (targetType == typeof(string))
            {
                prop.SetValue(raw, value.ToString());
                return;
            }

            if (targetType == typeof(int))
            {
                prop.SetValue(raw, Convert.ToInt32(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(double))
            {
                prop.SetValue(raw, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(float))
            {
                prop.SetValue(raw, Convert.ToSingle(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(decimal))
            {
                prop.SetValue(raw, Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                return;
            }

            if (targetType == typeof(bool))
            {
                prop.SetValue(raw, Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                return;
            }

            prop.SetValue(raw, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// IsPrimitive already covers bool, char and the integer and floating types. Decimal, DateTime
    /// and Guid are added explicitly, so types such as DateTimeOffset or TimeSpan count as complex.
    /// </summary>
    private static bool IsSimpleType(Type type)
    {
        return type == typeof(string)
               || type.IsPrimitive
               || type.IsEnum
               || type == typeof(decimal)
               || type == typeof(DateTime)
               || type == typeof(Guid);
    }
}

using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalteMex.Entities;
using WinFormsMdiPrototype;

namespace DataQualityForms;

/// <summary>
/// Brings a specimen record written before dropdown values carried ids into the current shape:
/// a dropdown field stored as plain text becomes a label-only value ({"Id": null, "Label": text}),
/// and blank text becomes null. The fields are found from the record model itself, so every
/// section is covered. Text that is not a JSON object, or needs no change, is returned as given.
/// </summary>
public static class LegacyJsonMigrator
{
    public static string MigrateLegacyJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return json;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException)
        {
            // Malformed text is left for the deserializer, which reports it.
            return json;
        }

        if (root is not JsonObject rootObject || !MigrateObject(rootObject, typeof(MuseumSpecimenRecord)))
            return json;

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static bool MigrateObject(JsonObject node, Type type)
    {
        bool changed = false;
        foreach (KeyValuePair<string, JsonNode?> entry in node.ToList())
        {
            PropertyInfo? property = FindProperty(type, entry.Key);
            if (property == null || entry.Value == null)
                continue;

            Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (IsDropdownType(propertyType))
            {
                if (entry.Value is JsonValue value && value.TryGetValue(out string? text))
                {
                    node[entry.Key] = string.IsNullOrWhiteSpace(text)
                        ? null
                        : new JsonObject { ["Id"] = null, ["Label"] = text!.Trim() };
                    changed = true;
                }

                continue;
            }

            if (entry.Value is JsonObject child && IsModelType(propertyType))
            {
                changed |= MigrateObject(child, propertyType);
            }
            else if (entry.Value is JsonArray array && GetElementType(propertyType) is Type elementType)
            {
                for (int index = 0; index < array.Count; index++)
                {
                    if (IsDropdownType(elementType) && array[index] is JsonValue itemValue && itemValue.TryGetValue(out string? itemText))
                    {
                        array[index] = string.IsNullOrWhiteSpace(itemText)
                            ? null
                            : new JsonObject { ["Id"] = null, ["Label"] = itemText!.Trim() };
                        changed = true;
                    }
                    else if (array[index] is JsonObject item && IsModelType(elementType))
                    {
                        changed |= MigrateObject(item, elementType);
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>The property a JSON key binds to: by JsonPropertyName, else by name, ignoring case as the loader does.</summary>
    private static PropertyInfo? FindProperty(Type type, string key)
    {
        foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            string name = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                return property;
        }

        return null;
    }

    private static bool IsDropdownType(Type type) => type == typeof(DropdownValue2) || type == typeof(DropdownValue);

    private static bool IsModelType(Type type) =>
        type.IsClass && type != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(type) && type.Namespace == typeof(MuseumSpecimenRecord).Namespace;

    private static Type? GetElementType(Type type)
    {
        if (type.IsArray)
            return type.GetElementType();

        Type? list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
        return list?.GetGenericArguments()[0];
    }
}

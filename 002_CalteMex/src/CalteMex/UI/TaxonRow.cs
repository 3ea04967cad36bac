/*
 * Models a taxon row and its reference list for JSON storage, and also reads older shapes of the
 * reference field. The converter attached to TaxonRow.Reference accepts null, a bare string, a
 * single object or an array. For these it yields either null or a list with no empty references,
 * and it throws on any other token. Writing normalises the list and writes null for a missing or
 * empty one. TaxonRow keeps unrecognised JSON properties in ExtraJsonFields so they survive a
 * read-write cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.UI
{
    public sealed class TaxonReference
    {
        [JsonPropertyName("Type")]
        public string? Type { get; set; }

        [JsonPropertyName("Title")]
        public string? Title { get; set; }

        [JsonPropertyName("Url")]
        public string? Url { get; set; }

        [JsonPropertyName("Use")]
        public string? Use { get; set; }

        /// <summary>
        /// Whitespace-only fields count as empty, so an entry holding only spaces is dropped during
        /// normalisation.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrWhiteSpace(Type)
                && string.IsNullOrWhiteSpace(Title)
                && string.IsNullOrWhiteSpace(Url)
                && string.IsNullOrWhiteSpace(Use);
        }

        public void Normalize()
        {
            // Blank values become null and the rest are trimmed.
            Type = string.IsNullOrWhiteSpace(Type) ? null : Type.Trim();
            Title = string.IsNullOrWhiteSpace(Title) ? null : Title.Trim();
            Url = string.IsNullOrWhiteSpace(Url) ? null : Url.Trim();
            Use = string.IsNullOrWhiteSpace(Use) ? null : Use.Trim();
        }

        [JsonIgnore]
        public string Display
        {
            get
            {
                // Joins the present parts in the order title, type, use, url. For example, Title
                // "Flora", Type "Book" and Url "u" give "Flora — Book — u"; a missing title shows
                // a placeholder.
                var title = string.IsNullOrWhiteSpace(Title) ? "(untitled reference)" : Title.Trim();
                var type = string.IsNullOrWhiteSpace(Type) ? "" : $" — {Type.Trim()}";
                var use = string.IsNullOrWhiteSpace(Use) ? "" : $" — {Use.Trim()}";
                var url = string.IsNullOrWhiteSpace(Url) ? "" : $" — {Url.Trim()}";
                return title + type + use + url;
            }
        }

        public override string ToString()
        {
            return Display;
        }
    }

    public sealed class TaxonReferenceListJsonConverter : JsonConverter<List<TaxonReference>>
    {
        public override List<TaxonReference>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;

                case JsonTokenType.String:
                {
                    // Backwards compatibility with the legacy single-text field.
                    var legacy = reader.GetString();
                    // A blank string means no references.
                    if (string.IsNullOrWhiteSpace(legacy))
                    {
                        return null;
                    }

                    return new List<TaxonReference>
                    {
                        new TaxonReference
                        {
                            // The whole legacy text becomes the title of one entry tagged with a
                            // fixed type.
                            Type = "Legacy text",
                            Title = legacy.Trim()
                        }
                    };
                }

                case JsonTokenType.StartObject:
                {
                    // Tolerate a single object if it appears instead of an array.
                    var single = JsonSerializer.Deserialize<TaxonReference>(ref reader, options);
                    // The single object is not normalised; it is kept only if some field has
                    // non-whitespace text.
                    return single is not null && !single.IsEmpty()
                        ? new List<TaxonReference> { single }
                        : null;
                }

                case JsonTokenType.StartArray:
                {
                    var list = JsonSerializer.Deserialize<List<TaxonReference>>(ref reader, options);
                    // Empty entries are removed here, and a list left with nothing becomes null,
                    // so [] and [{}] both read as null.
                    NormalizeReferences(list);
                    return list is { Count: > 0 } ? list : null;
                }

                default:
                    throw new JsonException($"Unsupported Reference token: {reader.TokenType}");
            }
        }

        public override void Write(Utf8JsonWriter writer, List<TaxonReference>? value, JsonSerializerOptions options)
        {
            // Null and empty lists are written as JSON null, matching how Read returns them.
            if (value is null || value.Count == 0)
            {
                writer.WriteNullValue();
                return;
            }

            // Normalises the caller's list in place before writing; a list that becomes empty only
            // at this point is written as an empty array.
            NormalizeReferences(value);
            JsonSerializer.Serialize(writer, value, options);
        }

        internal static void NormalizeReferences(List<TaxonReference>? references)
        {
            if (references is null)
            {
                return;
            }

            foreach (var reference in references)
            {
                reference.Normalize();
            }

            // Trimming runs first so entries holding only whitespace are recognised as empty and
            // removed.
            references.RemoveAll(static r => r.IsEmpty());
        }
    }

    public sealed class TaxonRow
    {
        [JsonPropertyName("Key")]
        public string Key { get; set; } = "";

        [JsonPropertyName("ParentKey")]
        public string? ParentKey { get; set; }

        [JsonPropertyName("LineageParentKey")]
        public string? LineageParentKey { get; set; }

        [JsonPropertyName("Name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("RankKey")]
        public string? RankKey { get; set; }

        [JsonPropertyName("Author")]
        public string? Author { get; set; }

        [JsonPropertyName("Description")]
        public string? Description { get; set; }

        [JsonPropertyName("AnatomyMorphologyImagePath")]
        public string? AnatomyMorphologyImagePath { get; set; }

        [JsonPropertyName("Reference")]
        [JsonConverter(typeof(TaxonReferenceListJsonConverter))]
        public List<TaxonReference>? Reference { get; set; }

        // Preserve other unknown taxon columns alongside the fields exposed here.
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtraJsonFields { get; set; }

        /// <summary>
        /// True when Key, Name, Author, Description and the image path are all blank and no
        /// non-empty reference exists. ParentKey, LineageParentKey, RankKey and extra JSON fields
        /// are not checked.
        /// </summary>
        [JsonIgnore]
        public bool IsBlankDraft =>
            string.IsNullOrWhiteSpace(Key)
            && string.IsNullOrWhiteSpace(Name)
            && string.IsNullOrWhiteSpace(Author)
            && string.IsNullOrWhiteSpace(Description)
            && string.IsNullOrWhiteSpace(AnatomyMorphologyImagePath)
            && !(Reference?.Any(reference => reference is not null && !reference.IsEmpty()) ?? false);

        public override string ToString()
        {
            // Shows the name with the key in brackets, e.g. "Quercus (Q1)".
            return $"{Name} ({Key})";
        }
    }
}

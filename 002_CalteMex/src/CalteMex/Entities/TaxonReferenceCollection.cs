/*
 * Holds a taxon's references as a list and lets plain-text data fit into it: a single string
 * becomes one entry of type "Reference", and the collection converts back to newline-joined
 * display text. The JSON converter reads null, a string, a single object, or an array of strings
 * and objects into the list, and writes an array, so data stored in the other forms changes to an
 * array the next time it is saved. Implicit conversions let code assign strings to and from the
 * collection directly.
 */
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Entities
{
    public sealed class TaxonReferenceCollection : List<TaxonReference>
    {
        public TaxonReferenceCollection()
        {
        }

        public TaxonReferenceCollection(IEnumerable<TaxonReference>? references)
            : base(references ?? Enumerable.Empty<TaxonReference>())
        {
        }

        public TaxonReferenceCollection(string? referenceText)
        {
            SetFromText(referenceText);
        }

        public void SetFromText(string? referenceText)
        {
            // Clearing first makes each call replace the contents rather than append, so blank or
            // null text leaves the collection empty.
            Clear();

            if (string.IsNullOrWhiteSpace(referenceText))
                return;

            Add(new TaxonReference
            {
                Type = "Reference",
                Title = referenceText.Trim()
            });
        }

        /// <summary>
        /// Joins each entry's Display with Environment.NewLine, so two entries give two lines; an
        /// empty collection gives an empty string.
        /// </summary>
        public string ToPlainText()
        {
            return Count == 0
                ? ""
                : string.Join(Environment.NewLine,
                    this.Select(d => d.Display));
        }

        public override string ToString() => ToPlainText();

        public static implicit operator TaxonReferenceCollection(string? referenceText)
            => new TaxonReferenceCollection(referenceText);

        /// <summary>
        /// A null collection converts to an empty string rather than null.
        /// </summary>
        public static implicit operator string(TaxonReferenceCollection? references)
            => references?.ToPlainText() ?? "";
    }

    public sealed class TaxonReferenceCollectionJsonConverter : JsonConverter<TaxonReferenceCollection>
    {
        /// <summary>
        /// With this set, Read also receives JSON null tokens and Write receives null values, so a
        /// null in the file becomes an empty collection instead of a null property.
        /// </summary>
        public override bool HandleNull => true;

        public override TaxonReferenceCollection Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            var references = new TaxonReferenceCollection();

            if (reader.TokenType == JsonTokenType.Null)
                return references;

            if (reader.TokenType == JsonTokenType.String)
            {
                var text = reader.GetString();
                references.SetFromText(text);
                return references;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                var singleReference = JsonSerializer.Deserialize<TaxonReference>(ref reader, options);
                if (singleReference is not null)
                    references.Add(singleReference);

                return references;
            }

            // Reads elements until the matching EndArray; strings are trimmed and blank ones
            // dropped, the same as SetFromText does for a single string.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                        return references;

                    if (reader.TokenType == JsonTokenType.String)
                    {
                        var text = reader.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            references.Add(new TaxonReference
                            {
                                Type = "Reference",
                                Title = text.Trim()
                            });
                        }

                        continue;
                    }

                    if (reader.TokenType == JsonTokenType.StartObject)
                    {
                        var item = JsonSerializer.Deserialize<TaxonReference>(ref reader, options);
                        if (item is not null)
                            references.Add(item);

                        continue;
                    }

                    // Any other element, such as a number or a nested array, is passed over; Skip
                    // moves past a whole nested structure, so the loop resumes at the next
                    // sibling.
                    reader.Skip();
                }

                return references;
            }

            // Top-level numbers and booleans are rejected here, whereas inside an array they are
            // skipped.
            throw new JsonException(
                $"Unsupported Reference JSON token: {reader.TokenType}");
        }

        public override void Write(
            Utf8JsonWriter writer,
            TaxonReferenceCollection value,
            JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Writes an array for any collection, even for zero or one entry, so the string and
            // single-object forms are only ever read.
            writer.WriteStartArray();

            foreach (var item in value)
            {
                JsonSerializer.Serialize(writer, item, options);
            }

            writer.WriteEndArray();
        }
    }
}

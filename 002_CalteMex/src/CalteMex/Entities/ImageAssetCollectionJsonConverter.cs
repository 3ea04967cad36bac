using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// Reads an images value written either as an array of up to four slots or as a single object, and
/// always writes an array of exactly four elements. Default flags are normalised after every read
/// and before every write.
/// </summary>
public sealed class ImageAssetCollectionJsonConverter :
    JsonConverter<ImageAssetCollection>
{
    public override ImageAssetCollection?
        Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
    {
        // A JSON null gives a null collection, not an empty one.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        ImageAssetCollection collection = new();

        // Backwards compatibility:
        // previous versions stored only a single image object.
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // The single object fills slot 1 and the other three slots stay empty.
            ImageAsset? legacyImage =
                JsonSerializer.Deserialize<ImageAsset>(
                    ref reader,
                    options);

            collection.SetImage(1, legacyImage);
            collection.WasLoadedFromLegacySingleImage = true;
            collection.DefaultImageMigrationApplied =
                collection.NormalizeDefaultImage();

            return collection;
        }

        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException(
                "The 'images' value must be an array or a legacy image object.");
        }

        // Counts array elements by position. For example, [null, {...}] leaves slot 1 empty and
        // puts the image in slot 2.
        int slotNumber = 1;

        // After Deserialize, the reader is left on the last token of the element, so this Read
        // moves on to the next element or to EndArray.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                collection.DefaultImageMigrationApplied =
                    collection.NormalizeDefaultImage();

                return collection;
            }

            // Elements past the fourth are parsed and discarded, which moves the reader past them
            // without storing anything.
            if (slotNumber <= ImageAssetCollection.SlotCount)
            {
                if (reader.TokenType == JsonTokenType.Null)
                {
                    collection.SetImage(slotNumber, null);
                }
                else
                {
                    ImageAsset? image =
                        JsonSerializer.Deserialize<ImageAsset>(
                            ref reader,
                            options);

                    collection.SetImage(slotNumber, image);
                }
            }
            else
            {
                using JsonDocument _ =
                    JsonDocument.ParseValue(ref reader);
            }

            slotNumber++;
        }

        // Reached only when the input ends before the closing bracket.
        throw new JsonException("Unexpected end of the 'images' array.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        ImageAssetCollection value,
        JsonSerializerOptions options)
    {
        // Normalising here changes the collection passed in, not just the output, and it happens
        // before any element is written.
        value.NormalizeDefaultImage();

        writer.WriteStartArray();

        for (int slotNumber = 1;
             slotNumber <= ImageAssetCollection.SlotCount;
             slotNumber++)
        {
            ImageAsset? image = value.GetImage(slotNumber);

            // Empty slots are written as null so that later slots keep their positions when read
            // back.
            if (image is null)
            {
                writer.WriteNullValue();
                continue;
            }

            JsonSerializer.Serialize(
                writer,
                image,
                options);
        }

        writer.WriteEndArray();
    }
}

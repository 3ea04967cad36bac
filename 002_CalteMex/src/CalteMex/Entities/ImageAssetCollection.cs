/*
 * Holds up to four image slots, numbered from 1, and decides which image is the default. The
 * default is the first slot flagged IsDefault that has a file; failing that, it is the first slot
 * with a file. The flat properties read from this default image. Writes to them go to the default
 * slot, or to slot 1 when no slot has a file, creating that slot if needed. The JSON converter
 * reads and writes the slots and records what happened through the two load flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

[JsonConverter(typeof(ImageAssetCollectionJsonConverter))]
public sealed class ImageAssetCollection
{
    /// <summary>
    /// Fixed number of slots. ValidateSlotNumber accepts only 1 to SlotCount, and the converter
    /// always writes this many array elements.
    /// </summary>
    public const int SlotCount = 4;

    [JsonIgnore]
    public bool WasLoadedFromLegacySingleImage { get; internal set; }

    [JsonIgnore]
    public bool DefaultImageMigrationApplied { get; internal set; }

    [JsonIgnore]
    public string? ExtractedFile
    {
        // Returns null when no slot has a file. After the setter stores a non-blank path into an
        // empty collection, slot 1 becomes the default through the fallback rule.
        get => GetDefaultImage()?.ExtractedFile;
        set => GetPreferredBindingImage().ExtractedFile = value;
    }

    [JsonIgnore]
    public string? MimeType
    {
        get => GetDefaultImage()?.MimeType;
        set => GetPreferredBindingImage().MimeType = value;
    }

    [JsonIgnore]
    public int? WidthPx
    {
        get => GetDefaultImage()?.WidthPx;
        set => GetPreferredBindingImage().WidthPx = value;
    }

    [JsonIgnore]
    public int? HeightPx
    {
        get => GetDefaultImage()?.HeightPx;
        set => GetPreferredBindingImage().HeightPx = value;
    }

    /// <summary>
    /// Zero-based storage. Slot number n lives at index n - 1.
    /// </summary>
    private readonly ImageAsset?[] _slots = new ImageAsset?[SlotCount];

    public ImageAsset? GetImage(int slotNumber)
    {
        ValidateSlotNumber(slotNumber);

        return _slots[slotNumber - 1];
    }

    public ImageAsset GetOrCreateImage(int slotNumber)
    {
        ValidateSlotNumber(slotNumber);

        // Creates an empty image in the slot only when it is null, and stores it there.
        return _slots[slotNumber - 1] ??= new ImageAsset();
    }

    public void SetImage(
        int slotNumber,
        ImageAsset? image)
    {
        ValidateSlotNumber(slotNumber);

        _slots[slotNumber - 1] = image;
    }

    /// <summary>
    /// A slot only counts as filled when its image has a non-blank ExtractedFile; an image object
    /// with no file is ignored.
    /// </summary>
    public bool HasImage(int slotNumber)
    {
        ImageAsset? image = GetImage(slotNumber);

        return image is not null &&
               !string.IsNullOrWhiteSpace(image.ExtractedFile);
    }

    public int? GetDefaultImageSlot()
    {
        for (int slotNumber = 1; slotNumber <= SlotCount; slotNumber++)
        {
            if ((GetImage(slotNumber)?.IsDefault ?? false) &&
                HasImage(slotNumber))
            {
                return slotNumber;
            }
        }

        for (int slotNumber = 1; slotNumber <= SlotCount; slotNumber++)
        {
            if (HasImage(slotNumber))
            {
                return slotNumber;
            }
        }

        return null;
    }

    public ImageAsset? GetDefaultImage()
    {
        int? slotNumber = GetDefaultImageSlot();

        return slotNumber is null
            ? null
            : GetImage(slotNumber.Value);
    }

    /// <summary>
    /// Returns false and changes nothing when the slot has no file. Otherwise it sets the flag on
    /// that slot and clears it on every other non-null image, including images without files. It
    /// returns whether any flag changed.
    /// </summary>
    public bool SetDefaultImage(int slotNumber)
    {
        ValidateSlotNumber(slotNumber);

        if (!HasImage(slotNumber))
        {
            return false;
        }

        bool changed = false;

        for (int currentSlot = 1; currentSlot <= SlotCount; currentSlot++)
        {
            ImageAsset? image = GetImage(currentSlot);

            if (image is null)
            {
                continue;
            }

            bool shouldBeDefault = currentSlot == slotNumber;

            if (image.IsDefault != shouldBeDefault)
            {
                image.IsDefault = shouldBeDefault;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Picks the slot the same way GetDefaultImageSlot does, then makes the flags agree with it.
    /// When no slot has a file, every flag is cleared. Returns true if any image's flag changed.
    /// </summary>
    public bool NormalizeDefaultImage()
    {
        int? selectedSlot = null;

        for (int slotNumber = 1; slotNumber <= SlotCount; slotNumber++)
        {
            if ((GetImage(slotNumber)?.IsDefault ?? false) &&
                HasImage(slotNumber))
            {
                selectedSlot = slotNumber;
                break;
            }
        }

        if (selectedSlot is null)
        {
            for (int slotNumber = 1; slotNumber <= SlotCount; slotNumber++)
            {
                if (HasImage(slotNumber))
                {
                    selectedSlot = slotNumber;
                    break;
                }
            }
        }

        bool changed = false;

        for (int slotNumber = 1; slotNumber <= SlotCount; slotNumber++)
        {
            ImageAsset? image = GetImage(slotNumber);

            if (image is null)
            {
                continue;
            }

            bool shouldBeDefault =
                selectedSlot.HasValue &&
                slotNumber == selectedSlot.Value;

            if (image.IsDefault != shouldBeDefault)
            {
                image.IsDefault = shouldBeDefault;
                changed = true;
            }
        }

        return changed;
    }

    private ImageAsset GetPreferredBindingImage()
    {
        int? defaultSlot = GetDefaultImageSlot();

        return defaultSlot is null
            ? GetOrCreateImage(1)
            : GetOrCreateImage(defaultSlot.Value);
    }

    /// <summary>
    /// Yields all four slots in order, including nulls, so each position matches its slot number.
    /// </summary>
    public IEnumerable<ImageAsset?> EnumerateSlots()
    {
        for (int index = 0; index < SlotCount; index++)
        {
            yield return _slots[index];
        }
    }

    private static void ValidateSlotNumber(int slotNumber)
    {
        // A slot number of 0 or 5 throws. The valid range is 1 to SlotCount.
        if (slotNumber is < 1 or > SlotCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(slotNumber),
                slotNumber,
                $"Image slot must be between 1 and {SlotCount}.");
        }
    }
}

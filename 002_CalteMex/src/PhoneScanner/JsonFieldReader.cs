/*
 * Reads values out of parsed JSON specimen records by dotted paths such as "a.b[2].c" and turns
 * them into display text. TryGetElementByPath walks the segments produced by SplitPath, matching
 * property names without regard to case through TryGetPropertyIgnoreCase, and the other readers
 * use it to reach fields under fixed paths. ElementToText flattens any element to a single string.
 * The taxonomy helpers collect ranked names, order them with RankPriority and Normalise, and join
 * them into one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalteMex.Entities;

namespace PhoneScanner;

internal static class JsonFieldReader
{
    /// <summary>
    /// Null when any segment fails to resolve; a blank path yields the root itself.
    /// </summary>
    public static JsonElement? GetElementOrNull(JsonElement root, string path)
    {
        return TryGetElementByPath(root, path, out var value) ? value : null;
    }

    /// <summary>
    /// Starts at the root and replaces value with the child reached by each segment in turn; on
    /// false, value holds the last element reached, not a match. For "items[1].name" the segments
    /// are name "items", index 1 and name "name".
    /// </summary>
    public static bool TryGetElementByPath(JsonElement root, string path, out JsonElement value)
    {
        value = root;

        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        foreach (var part in SplitPath(path))
        {
            if (part.IsArray)
            {
                if (value.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                // The array is walked by enumeration; an index past the end leaves found false and
                // the lookup fails.
                var found = false;
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    if (index == part.Index)
                    {
                        value = item;
                        found = true;
                        break;
                    }

                    index++;
                }

                if (!found)
                {
                    return false;
                }

                continue;
            }

            // A named segment applied to an array takes the first object item
            // that holds the named property.
            if (value.ValueKind == JsonValueKind.Array)
            {
                var arrayObject = false;
                JsonElement matchingItem = default;
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || !TryGetPropertyIgnoreCase(item, part.Name!, out var candidate))
                    {
                        continue;
                    }

                    matchingItem = candidate;
                    arrayObject = true;
                    break;
                }

                if (!arrayObject)
                {
                    return false;
                }

                value = matchingItem;
                continue;
            }

            // Named segments on strings, numbers or null fail, as do names absent from the object.
            if (value.ValueKind != JsonValueKind.Object || !TryGetPropertyIgnoreCase(value, part.Name!, out var child))
            {
                return false;
            }

            value = child;
        }

        return true;
    }

    /// <summary>
    /// Returns the first property in document order whose name matches ignoring case, so of "Label"
    /// and "label" in one object the earlier wins; non-objects give false with a default value.
    /// </summary>
    public static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A missing element gives an empty string.
    /// </summary>
    public static string ElementToTextOrEmpty(JsonElement? element)
    {
        return element.HasValue ? ElementToText(element.Value) : string.Empty;
    }

    /// <summary>
    /// Returns empty text for null and undefined. Arrays become their non-blank item texts joined
    /// with "; ", so ["a", null, 3] gives "a; 3".
    /// </summary>
    public static string ElementToText(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return string.Empty;
            case JsonValueKind.String:
                return TextNormalizer.CollapseWhitespace(element.GetString());
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                return TextNormalizer.CollapseWhitespace(element.ToString());
            case JsonValueKind.Array:
                return string.Join(
                    "; ",
                    element.EnumerateArray()
                        .Select(ElementToText)
                        .Where(static value => !string.IsNullOrWhiteSpace(value)));
            case JsonValueKind.Object:
                // An object with a string Label property is shown by that label alone.
                if (TryGetPropertyIgnoreCase(element, "Label", out var labelElement) && labelElement.ValueKind == JsonValueKind.String)
                {
                    return TextNormalizer.CollapseWhitespace(labelElement.GetString());
                }

                var properties = element.EnumerateObject().ToList();
                if (properties.Count == 0)
                {
                    return string.Empty;
                }

                // Flat objects become "Name: value" pairs joined with " | ", dropping blank
                // values; {"rank_key":"genus","note":null} gives "Rank key: genus".
                if (properties.All(static property => property.Value.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array))
                {
                    return string.Join(
                        " | ",
                        properties
                            .Select(static property => new
                            {
                                Name = TextNormalizer.ToSentenceCase(property.Name),
                                Value = ElementToText(property.Value)
                            })
                            .Where(static pair => !string.IsNullOrWhiteSpace(pair.Value))
                            .Select(static pair => $"{pair.Name}: {pair.Value}"));
                }

                // Objects that nest objects or arrays fall back to compact JSON text.
                return JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = false });
            default:
                return TextNormalizer.CollapseWhitespace(element.ToString());
        }
    }

    /// <summary>
    /// Reads additional_taxonomic_assignments and keeps entries with a non-blank taxon_name. With a
    /// blank rankKey every such entry is kept and prefixed by its rank_label, or its rank_key when
    /// the label is blank, as in "Tribe: X"; otherwise only names whose normalised rank_key equals
    /// the normalised rankKey are kept, without prefix. Results are joined with "; "; false when
    /// the array is missing or nothing matched.
    /// </summary>
    public static bool TryGetAssignedTaxonByRank(JsonElement root, string rankKey, out string value)
    {
        value = string.Empty;

        if (!TryGetElementByPath(
                root,
                "taxonomy_and_identification.scientific_classification.additional_taxonomic_assignments",
                out var assignments)
            || assignments.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var normalised = Normalise(rankKey);
        var results = new List<string>();

        foreach (var assignment in assignments.EnumerateArray())
        {
            if (assignment.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var itemRankKey = TryGetPropertyIgnoreCase(assignment, "rank_key", out var rankKeyElement)
                ? ElementToText(rankKeyElement)
                : string.Empty;
            var itemRankLabel = TryGetPropertyIgnoreCase(assignment, "rank_label", out var rankLabelElement)
                ? ElementToText(rankLabelElement)
                : string.Empty;
            var name = TryGetPropertyIgnoreCase(assignment, "taxon_name", out var nameElement)
                ? ElementToText(nameElement)
                : string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(normalised)
                || string.Equals(Normalise(itemRankKey), normalised, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(string.IsNullOrWhiteSpace(normalised)
                    ? $"{(string.IsNullOrWhiteSpace(itemRankLabel) ? itemRankKey : itemRankLabel)}: {name}"
                    : name);
            }
        }

        value = string.Join("; ", results);
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Builds a " &gt; "-joined line from the seven fixed classification fields and the additional
    /// assignments, sorted by RankPriority and then by collection order. Fixed ranks give the bare
    /// name; assignments give "label: name", using FriendlyRankLabel when rank_label is blank. With
    /// kingdom "Animalia", genus "Canis" and an assignment with rank_key "subfamily" named
    /// "Caninae", priorities 100, 600 and 550 give "Animalia &gt; {label}: Caninae &gt; Canis",
    /// where the label comes from FriendlyRankLabel.
    /// </summary>
    public static bool TryBuildTaxonomyPath(JsonElement root, out string taxonomy)
    {

        var pairs = new[]
        {
            ("kingdom", "taxonomy_and_identification.scientific_classification.kingdom"),
            ("phylum", "taxonomy_and_identification.scientific_classification.phylum"),
            ("class", "taxonomy_and_identification.scientific_classification.class"),
            ("order", "taxonomy_and_identification.scientific_classification.order"),
            ("family", "taxonomy_and_identification.scientific_classification.family"),
            ("genus", "taxonomy_and_identification.scientific_classification.genus"),
            ("species", "taxonomy_and_identification.scientific_classification.species"),
        };

        var parts = new List<(int Rank, int Order, string Text)>();
        // Counts collection sequence so entries of equal priority, such as two unknown ranks at
        // 900, keep their input order.
        var order = 0;

        foreach (var pair in pairs)
        {
            if (TryGetElementByPath(root, pair.Item2, out var element))
            {
                var value = ElementToText(element);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add((RankPriority(pair.Item1), order++, value));
                }
            }
        }

        if (TryGetElementByPath(
                root,
                "taxonomy_and_identification.scientific_classification.additional_taxonomic_assignments",
                out var assignments)
            && assignments.ValueKind == JsonValueKind.Array)
        {
            foreach (var assignment in assignments.EnumerateArray())
            {
                if (assignment.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var rankKey = TryGetPropertyIgnoreCase(assignment, "rank_key", out var rankKeyElement) ? ElementToText(rankKeyElement) : string.Empty;
                var rankLabel = TryGetPropertyIgnoreCase(assignment, "rank_label", out var rankLabelElement) ? ElementToText(rankLabelElement) : string.Empty;
                var name = TryGetPropertyIgnoreCase(assignment, "taxon_name", out var nameElement) ? ElementToText(nameElement) : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var label = string.IsNullOrWhiteSpace(rankLabel)
                    ? UnifiedTaxonomyDocument.FriendlyRankLabel(rankKey)
                    : rankLabel;
                parts.Add((RankPriority(rankKey), order++, $"{label}: {name}"));
            }
        }

        taxonomy = string.Join(
            " > ",
            parts
            .OrderBy(static part => part.Rank)
            .ThenBy(static part => part.Order)
            .Select(static part => part.Text));

        return !string.IsNullOrWhiteSpace(taxonomy);
    }

    /// <summary>
    /// Lower numbers are higher ranks. Keys are normalised first, so "Sub Family" becomes
    /// "sub_family", which is not listed and falls to 900 along with every other unknown or blank
    /// key.
    /// </summary>
    private static int RankPriority(string? rankKey)
    {
        var normalised = Normalise(rankKey);
        return normalised switch
        {
            "domain" => 50,
            "superkingdom" => 75,
            "kingdom" => 100,
            "subkingdom" => 125,
            "superphylum" => 175,
            "phylum" => 200,
            "subphylum" => 225,
            "superclass" => 275,
            "class" => 300,
            "subclass" => 325,
            "infraclass" => 350,
            "superorder" => 375,
            "order" => 400,
            "suborder" => 425,
            "infraorder" => 440,
            "superfamily" => 450,
            "family" => 500,
            "subfamily" => 550,
            "tribe" => 575,
            "subtribe" => 590,
            "genus" => 600,
            "subgenus" => 625,
            "species" => 700,
            "subspecies" => 725,
            "variety" => 750,
            "form" => 775,
            "clade" => 800,
            "informal_group" => 825,
            "unranked" => 850,
            _ => 900
        };
    }

    /// <summary>
    /// Trims, lower-cases, turns each character that is not a letter or digit into '_' and strips
    /// leading and trailing underscores; runs are not merged, so " Informal group " gives
    /// "informal_group" and "a - b" gives "a___b".
    /// </summary>
    private static string Normalise(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Trim().ToLowerInvariant().Select(static character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
    }

    /// <summary>
    /// Reads record_identity.inventory_number as text and keeps only its leading identifier; false
    /// when the field is missing or blank.
    /// </summary>
    public static bool TryGetInventoryNumber(JsonElement root, out string inventoryNumber)
    {
        if (!TryGetElementByPath(root, "record_identity.inventory_number", out var element))
        {
            inventoryNumber = string.Empty;
            return false;
        }

        var text = ElementToText(element);
        if (string.IsNullOrWhiteSpace(text))
        {
            inventoryNumber = string.Empty;
            return false;
        }

        // A leading number is used on its own, so "002_BC" becomes "002".
        var match = Regex.Match(text, @"^\s*(?<number>\d+)", RegexOptions.CultureInvariant);
        if (match.Success)
        {
            inventoryNumber = match.Groups["number"].Value;
            return true;
        }

        // Without a numeric prefix, keep the text up to the first common separator.
        var separatorIndex = text.IndexOfAny(new[] { '_', '-', ' ' });
        inventoryNumber = TextNormalizer.CollapseWhitespace(separatorIndex > 0 ? text[..separatorIndex] : text);
        return !string.IsNullOrWhiteSpace(inventoryNumber);
    }

    /// <summary>
    /// Splits on every '.', so a name cannot contain a dot. A part matching name[index] becomes a
    /// name segment followed by an index segment; a part that does not match, such as "[0]" or
    /// "a[x]", is kept whole as a name and only matches a property with that exact text, ignoring
    /// case.
    /// </summary>
    private static IReadOnlyList<PathSegment> SplitPath(string path)
    {
        var parts = new List<PathSegment>();

        foreach (var rawPart in path.Split('.'))
        {
            var arrayMatch = Regex.Match(rawPart, @"^(?<name>[^\[]+)(\[(?<index>\d+)\])?$", RegexOptions.CultureInvariant);
            if (!arrayMatch.Success)
            {
                parts.Add(new PathSegment(rawPart));
                continue;
            }

            parts.Add(new PathSegment(arrayMatch.Groups["name"].Value));
            if (arrayMatch.Groups["index"].Success)
            {
                parts.Add(new PathSegment(int.Parse(arrayMatch.Groups["index"].Value, CultureInfo.InvariantCulture)));
            }
        }

        return parts;
    }

    /// <summary>
    /// Either a property name (Name set, Index -1) or an array position (Name null); IsArray tells
    /// TryGetElementByPath which branch applies.
    /// </summary>
    private readonly struct PathSegment
    {
        public PathSegment(string name)
        {
            Name = name;
            Index = -1;
            IsArray = false;
        }

        public PathSegment(int index)
        {
            Name = null;
            Index = index;
            IsArray = true;
        }

        public string? Name { get; }
        public int Index { get; }
        public bool IsArray { get; }
    }
}

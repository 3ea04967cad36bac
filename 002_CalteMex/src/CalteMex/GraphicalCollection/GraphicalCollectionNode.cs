/*
 * Builds a tree node that groups analytics record summaries under a label and rank, with depth
 * derived from its parent. GetOrAddChild finds or creates a child by rank and label, so repeated
 * paths reuse nodes instead of adding siblings. DescendantsAndSelf walks the subtree, and
 * SortChildrenRecursively orders it by label.
 */
using CalteMex.Analytics;

namespace CalteMex.GraphicalCollection;

public sealed class GraphicalCollectionNode
{
    /// <summary>
    /// Keyed by rank and label joined with a control-character separator and compared
    /// case-insensitively, so the same label under two different ranks stays as two children.
    /// </summary>
    private readonly Dictionary<string, GraphicalCollectionNode> _childIndex = new(StringComparer.OrdinalIgnoreCase);

    public GraphicalCollectionNode(string label, string rank, GraphicalCollectionNode? parent = null)
    {
        Label = string.IsNullOrWhiteSpace(label) ? "(not recorded)" : label.Trim();
        Rank = string.IsNullOrWhiteSpace(rank) ? "Group" : rank.Trim();
        Parent = parent;
        // The root is at depth 0 and each child is one deeper; the builder's expansion step
        // compares this value against its depth limit.
        Depth = parent is null ? 0 : parent.Depth + 1;
    }

    public string Label { get; }
    public string Rank { get; }
    public int Depth { get; }
    public GraphicalCollectionNode? Parent { get; }

    public List<GraphicalCollectionNode> Children { get; } = new();
    public List<AnalyticsRecordSummary> Records { get; } = new();

    /// <summary>
    /// Counts records on this node itself; the builder adds a record to every node on its path, so
    /// a parent's count includes its children's.
    /// </summary>
    public int SpecimenCount => Records.Count;
    public bool HasChildren => Children.Count > 0;

    public bool IsExpanded { get; set; } = true;

    public GraphicalCollectionNode GetOrAddChild(string rank, string label)
    {
        var safeRank = string.IsNullOrWhiteSpace(rank) ? "Group" : rank.Trim();
        var safeLabel = string.IsNullOrWhiteSpace(label) ? "(not recorded)" : label.Trim();
        var key = safeRank + "\u001F" + safeLabel;

        if (_childIndex.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var child = new GraphicalCollectionNode(safeLabel, safeRank, this);
        // The index and Children must stay in step; sorting reorders only the list, so lookups
        // still resolve.
        _childIndex[key] = child;
        Children.Add(child);
        return child;
    }

    public IEnumerable<GraphicalCollectionNode> DescendantsAndSelf()
    {
        // Pre-order: a node comes before its subtree, and children follow their current list
        // order.
        yield return this;

        foreach (var child in Children)
        {
            foreach (var descendant in child.DescendantsAndSelf())
            {
                yield return descendant;
            }
        }
    }

    public void SortChildrenRecursively()
    {
        // Orders by label alone, culture-aware and ignoring case.
        Children.Sort(static (left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Label, right.Label));

        foreach (var child in Children)
        {
            child.SortChildrenRecursively();
        }
    }
}

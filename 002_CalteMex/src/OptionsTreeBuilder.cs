/*
 * Fills a tree view with one node per JSON property or array item, recursively, so a settings
 * document can be browsed. Root properties named in TopLevelOrder come first, in that order. The
 * remaining root properties follow in document order. Each node's Tag carries its slash-separated
 * path from the root.
 */
using System.Text.Json;

public static class OptionsTreeBuilder
{
    /// <summary>
    /// Root properties listed here are added first in this order, and a name absent from the
    /// document is skipped.
    /// </summary>
    private static readonly string[] TopLevelOrder =
    {
        "CalteMex",
        "UserControlPanels",
        "Tooltip",
        "hiddenSettings"
    };

    public static void BuildTreeFromJson(TreeView tree, JsonElement root)
    {
        // BeginUpdate suspends redrawing during the rebuild, and the finally block makes sure
        // EndUpdate runs even if building throws.
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();

            var props = root.EnumerateObject().ToList();

            // 1) Nœuds racine prioritaires dans l'ordre demandé
            foreach (var name in TopLevelOrder)
            {
                var p = props.FirstOrDefault(p => p.NameEquals(name));
                // Only a property found by exact, case-sensitive name comparison is added in this
                // pass.
                if (!string.IsNullOrEmpty(p.Name))
                    tree.Nodes.Add(BuildNode(p.Name, p.Value, path: string.Empty));
            }

            // 2) Les autres nœuds racine (non nommés dans l’ordre)
            foreach (var p in props.Where(p => !TopLevelOrder.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
                tree.Nodes.Add(BuildNode(p.Name, p.Value, path: string.Empty));

            // The whole tree is expanded after building, so nested settings are visible at once.
            tree.ExpandAll();
        }
        finally
        {
            tree.EndUpdate();
        }
    }

    /// <summary>
    /// Recursion follows the JSON nesting. Objects and arrays become folder nodes with children.
    /// Every other value kind, null included, becomes a leaf with the setting image.
    /// </summary>
    private static TreeNode BuildNode(string name, JsonElement el, string path)
    {
        // Tag holds the slash-separated path, e.g. "CalteMex/Paths/[0]".
        string full = string.IsNullOrEmpty(path) ? name : $"{path}/{name}";
        var node = new TreeNode(name) { Tag = full };

        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in el.EnumerateObject())
                    node.Nodes.Add(BuildNode(p.Name, p.Value, full));
                node.ImageKey = node.SelectedImageKey = "Folder";
                break;

            case JsonValueKind.Array:
                // Items become children named [0], [1] and so on, and an empty array yields a
                // folder node with no children.
                for (int i = 0; i < el.GetArrayLength(); i++)
                    node.Nodes.Add(BuildNode($"[{i}]", el[i], full));
                node.ImageKey = node.SelectedImageKey = "Folder";
                break;

            default:
                node.ImageKey = node.SelectedImageKey = "Setting";
                break;
        }
        return node;
    }
}

/*
 * Builds a two-pane options dialog over a settings object that it walks by reflection: a tree on
 * the left lists pages, and the right pane shows editor rows for the selected page. The
 * constructor records the current theme, applies defaults, fills the page map (_pages) from
 * DataNode children in fixed orders, builds tree nodes whose Tags hold page keys, and then selects
 * a starting page, which leads to Tree_AfterSelect and RenderPage. Each editor writes every valid
 * change straight into its DataNode and calls MarkDirty, which enables Apply. Apply and OK save
 * through TrySaveSettings and SaveSettings. Any close other than a successful OK puts back only
 * the last saved theme.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalteMex.Help.WinForms;
using CalteMex.UI.OptionsUI;
using PhoneScanner;

namespace CalteMex.Option;

/// <summary>
/// Modal form; callers read DialogResult, which becomes OK only when the OK button's save succeeds.
/// </summary>
public sealed class OptionsDialogVsStyle : Form
{
    /// <summary>
    /// Serves as both the page key and the tree label for the taxon-search page. No settings
    /// property backs this page; TaxonSearchOptionsPage renders it.
    /// </summary>
    public const string ExternalTaxonSearchesPageKey = "External Taxon Searches";

    /// <summary>
    /// Typed as object so that any settings type can be walked by reflection. An AppSettings
    /// instance also gets the typed save path, theme handling and the taxon-search page.
    /// </summary>
    private readonly object _settings;
    /// <summary>
    /// When this is null, the File locations button is disabled and its click handler returns
    /// early.
    /// </summary>
    private readonly Collections.CollectionDefinition? _activeCollection;
    /// <summary>
    /// The two migration callbacks are only passed on to FileLocationsForm; this class never
    /// invokes them.
    /// </summary>
    private readonly Func<bool>? _prepareForPathMigration;
    private readonly Action? _pathMigrationCompleted;

    private readonly SplitContainer _split = new();
    private readonly TreeView _tree = new();
    private readonly Label _breadcrumb = new();
    private readonly Button _btnPageHelp = new();
    private readonly Panel _scrollHost = new();
    private readonly Panel _page = new();

    private readonly Button _btnOk = new();
    private readonly Button _btnCancel = new();
    private readonly Button _btnApply = new();

    /// <summary>
    /// Page map keyed by the dotted path of raw property names, e.g. "UserControlPanels.TitleBar",
    /// compared case-insensitively. Tree node Tags store these same keys.
    /// </summary>
    private readonly Dictionary<string, NavigationItem> _pages = new(StringComparer.OrdinalIgnoreCase);

    private bool _dirty;
    /// <summary>
    /// Theme as of the last save, or as of opening the dialog. FormClosing writes it back when the
    /// dialog ends without OK.
    /// </summary>
    private Theming.CalteMexTheme _lastSavedTheme;
    /// <summary>
    /// Created on the first visit and reused afterwards, so its unsaved edits survive page changes.
    /// SaveSettings asks it to save its searches.
    /// </summary>
    private TaxonSearchOptionsPage? _externalTaxonSearchesControl;

    /// <summary>
    /// Sets both the order of the tree roots and which top-level pages get built. "Administration",
    /// "File locations" and the taxon-search key are synthetic. Every other entry must be a public
    /// property of the settings type, or BuildTreeAndPages throws.
    /// </summary>
    private static readonly string[] TopLevelOrder = new[]
    {
        "Appearance",
        "CalteMex",
        ExternalTaxonSearchesPageKey,
        "UserControlPanels",
        "Tooltip",
        "Recovery",
        "Administration",
        "File locations",
        "hiddenSettings"
    };

    /// <summary>
    /// GetPreferredChildOrder picks this array and the other order arrays by parent node name.
    /// Names that are not listed sort after the listed ones, alphabetically by label.
    /// </summary>
    private static readonly string[] AppearanceOrder = new[]
    {
        "Theme"
    };

    /// <summary>
    /// Orders the children of "UserControlPanels". The constructor also passes it, together with
    /// ImageSelectionOrder, to DefaultSettingsApplier.
    /// </summary>
    private static readonly string[] ControlPanelOrder = new[]
    {
        "TitleBar",
        "ImageSelectionControl",
        "ScientificClassification",
        "RecordIdentity",
        "FormationDrawing",
        "AcquisitionDetails",
        "LabelAvery5267",
        "GpsForm",
        "CatalogueMetadata",
        "EstimatedMonetaryValue",
        "ObservedLithology",
        "RockMineralProperties",
        "SecondaryFossils",
        "TaxonomicIdentification",
        "PhysicalDescriptionGroup",
        "PhysicalDescription",
        "TaphonomySummary",
        "TaphonomyPreservation",
        "Preparation",
        "MatrixDescription1",
        "MatrixDescription2",
        "PaleoecologicalInterpretation",
        "Lithostratigraphic",
        "GeologicalAge",
        "MatrixSupport",
        "ConservationState",
        "ConservationRecommendations",
        "ConditionMonitoring",
        "HandlingAndTransport",
        "ArticleOrBookReferences",
        "WebsiteOrLocaldocReferences",
        "PublicExhibitLabel",
        "ChildrenExhibitLabel",
        "MuseumExibition",
        "ScientificValue",
        "DrawingColoring",
        "Provenance",
        "SiteVisit"
    };

    private static readonly string[] TitleBarOrder = new[]
    {
        "FontFamily",
        "FontSize",
        "Bold",
        "Italic",
        "Underline",
        "BackgroundColor",
        "ForegroundColor",
        "Height",
        "LeftPadding",
        "RightPadding",
        "AutoEllipsis",
        "TextAlignment"
    };

    private static readonly string[] CalteMexOrder = new[]
    {
        "General",
        "Dropdowns"
    };

    private static readonly string[] GeneralOrder = new[]
    {
        "CurrentEdition",
        "LicenseStatus",
        "ProTrialStatus",
        "FeatureAccessMode",
        "ShowSuccessfulStartupIndexingSummary",
        "Option",
        "Collumn"
    };

    private static readonly string[] CollumnOrder = new[]
    {
        "Index"
    };

    /// <summary>
    /// Includes TooltipMessage, whose scalar children ExposeScalarChildrenAsPages turns into pages
    /// of their own.
    /// </summary>
    private static readonly string[] HiddenSettingsOrder = new[]
    {
        "PanelVisibility",
        "TooltipMessage",
        "SplitterLastPosition",
        "IndexColInventoryWidth",
        "IndexColTaxonWidth",
        "IndexColFileWidth",
        "AskBeforeApplyingSearchResults",
        "SectionSaveTimerIntervalMs",
        "SectionActiveBorder",
        "SectionXLabelPosition",
        "SectionFixHeight",
        "SectionHeight",
        "SectionCollapsedHeight",
        "SectionExpandedHeightFallback",
        "TooltipAutoPopDelayMs",
        "TooltipInitialDelayMs",
        "TooltipReshowDelayMs",
        "TooltipShowAlways",
        "SitePanelOrder"
    };

    private static readonly string[] ImageSelectionOrder = new[]
    {
        "Magnifier",
        "ScaleBar",
        "Slideshow",
        "FileSelection",
        "Appearance",
        "HoverBehavior"
    };

    /// <summary>
    /// initialPageKey is a dotted page key. When it is blank or matches no tree node, the first
    /// node carrying a page key is selected instead.
    /// </summary>
    public OptionsDialogVsStyle(
        object settings,
        Collections.CollectionDefinition? activeCollection = null,
        Func<bool>? prepareForPathMigration = null,
        Action? pathMigrationCompleted = null,
        string? initialPageKey = null)
    {
        // A null settings object fails here, before any UI is built.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _activeCollection = activeCollection;
        _prepareForPathMigration = prepareForPathMigration;
        _pathMigrationCompleted = pathMigrationCompleted;
        // Read before ApplyDefaults runs, so the baseline is the theme the caller supplied.
        // ReadCurrentTheme may create an empty Appearance object as a side effect.
        _lastSavedTheme = ReadCurrentTheme();

        InitializeForm();
        FormClosing += OptionsDialog_FormClosing;

        // Defaults are filled in before any page is built, so the editors display the defaulted
        // values.
        DefaultSettingsApplier.ApplyDefaults(_settings, ControlPanelOrder, ImageSelectionOrder);

        BuildUi();
        // Pages must exist before BuildNavigation, which creates tree nodes from _pages.
        BuildTreeAndPages();
        BuildNavigation();

        // Setting SelectedNode raises AfterSelect, which renders the page. If no node carries a
        // key, nothing is selected and the header stays "Options".
        _tree.SelectedNode = FindFirstLeaf(_tree.Nodes, initialPageKey) ?? FindFirstLeaf(_tree.Nodes);
    }

    private void InitializeForm()
    {
        Text = "Options";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1150;
        Height = 800;
        MinimumSize = new Size(950, 650);
        // Help context for the dialog as a whole. RenderPage later sets page-specific contexts on
        // the right-pane controls.
        Help.WinForms.HtmlHelpService.SetContext(this, HelpContextIds.OptionsTree);
        Tag = "CalteMex.NoFormHelpBadge";
    }

    private void BuildUi()
    {
        BuildSplitControl();
        BuildTreePane();
        BuildPagePane();
        // The fill-docked split is added before the bottom-docked panel. WinForms lays out docked
        // controls from the end of the collection backwards, so the button bar claims its strip
        // first and the split fills the rest.
        Controls.Add(_split);
        BuildBottomPanel();
    }

    private void BuildSplitControl()
    {
        _split.Dock = DockStyle.Fill;
        // The tree panel keeps its width when the form resizes; only the page pane grows or
        // shrinks.
        _split.FixedPanel = FixedPanel.Panel1;
        // The distance is applied on Load, once the form has its real size, rather than while the
        // split container still has its default size.
        Load += (_, _) => _split.SplitterDistance = 300;
        _split.SplitterWidth = 6;
    }

    private void BuildTreePane()
    {
        Panel left = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        _tree.Dock = DockStyle.Fill;
        // Keeps the current page highlighted while focus is in an editor on the right.
        _tree.HideSelection = false;
        _tree.FullRowSelect = true;
        _tree.AfterSelect += Tree_AfterSelect;

        left.Controls.Add(_tree);
        _split.Panel1.Controls.Add(left);
    }

    private void BuildPagePane()
    {
        Panel right = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12)
        };

        _breadcrumb.Dock = DockStyle.Fill;
        _breadcrumb.AutoSize = false;
        _breadcrumb.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
        _breadcrumb.Text = "Options";
        _breadcrumb.TextAlign = ContentAlignment.MiddleLeft;

        _btnPageHelp.Text = "?";
        _btnPageHelp.Dock = DockStyle.Fill;
        _btnPageHelp.Margin = new Padding(3, 1, 1, 1);
        _btnPageHelp.TabStop = false;
        _btnPageHelp.AccessibleName = "Help for selected Options page";
        // Asks for the context stored on _page, which RenderPage sets for each page, so the button
        // opens the topic of whatever page is shown.
        _btnPageHelp.Click += (_, _) => Help.WinForms.HtmlHelpService.ShowContext(this, Help.WinForms.HtmlHelpService.GetContextId(this, _page));

        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Top,
            Height = 34,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));
        header.Controls.Add(_breadcrumb, 0, 0);
        header.Controls.Add(_btnPageHelp, 1, 0);

        ToolTip pageHelpToolTip = new();
        pageHelpToolTip.SetToolTip(_btnPageHelp, UI.ToolTipTextFormatter.Wrap("Help for the selected Options page", 72));
        // The tooltip is not owned by any container, so it is disposed together with its button.
        _btnPageHelp.Disposed += delegate { pageHelpToolTip.Dispose(); };

        _scrollHost.Dock = DockStyle.Fill;
        // _scrollHost does the scrolling. _page auto-sizes to its content and docks to the top, so
        // a tall page overflows the host and brings up scrollbars.
        _scrollHost.AutoScroll = true;
        _scrollHost.Padding = new Padding(0, 8, 0, 0);

        _page.Dock = DockStyle.Top;
        _page.AutoSize = true;
        _page.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _scrollHost.Controls.Add(_page);

        // The fill-docked scroll host goes in before the top-docked header, for the same
        // docking-order reason as in BuildUi.
        right.Controls.Add(_scrollHost);
        right.Controls.Add(header);
        _split.Panel2.Controls.Add(right);
    }

    private void BuildBottomPanel()
    {
        Panel bottom = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10)
        };

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true
        };

        ConfigureBottomButtons();

        // The left-to-right flow inside a right-docked panel places Apply, OK and Cancel in that
        // order against the right edge.
        buttons.Controls.Add(_btnApply);
        buttons.Controls.Add(_btnOk);
        buttons.Controls.Add(_btnCancel);

        bottom.Controls.Add(buttons);
        Controls.Add(bottom);
    }

    private void ConfigureBottomButtons()
    {
        _btnApply.Text = "Apply";
        _btnApply.Width = 110;
        // Apply stays disabled until an editor calls MarkDirty.
        _btnApply.Enabled = false;
        _btnApply.Click += Apply_Click;

        _btnOk.Text = "OK";
        _btnOk.Width = 110;
        _btnOk.Click += Ok_Click;

        _btnCancel.Text = "Cancel";
        _btnCancel.Width = 110;
        _btnCancel.Click += Cancel_Click;
    }

    private void BuildTreeAndPages()
    {
        _pages.Clear();

        Type settingsType = _settings.GetType();
        // Property names are collected case-insensitively, so a property "hiddensettings" would
        // satisfy the "hiddenSettings" entry.
        HashSet<string> settingsProps = settingsType
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Verify required top-levels exist.
        foreach (string required in TopLevelOrder)
        {
            // The three synthetic pages need no backing property. Every other top-level entry must
            // be present.
            if (required.Equals("File locations", StringComparison.OrdinalIgnoreCase)
                || required.Equals("Administration", StringComparison.OrdinalIgnoreCase)
                || required.Equals(ExternalTaxonSearchesPageKey, StringComparison.OrdinalIgnoreCase)
                || settingsProps.Contains(required))
            {
                continue;
            }

            // Because this runs from the constructor, a settings type that lacks, for example,
            // "Recovery" stops the dialog from being created at all.
            throw new InvalidOperationException($"Top-level '{required}' not found in AppSettings ({settingsType.Name}).");
        }

        // The root node wraps the whole settings object. Synthetic pages use it as their accessor,
        // because RenderOptionsPage returns for those keys before it reads Accessor.
        DataNode root = DataNode.CreateRoot(_settings);
        List<DataNode> topChildren = root.GetChildren().ToList();

        foreach (string top in TopLevelOrder)
        {
            if (top.Equals("Administration", StringComparison.OrdinalIgnoreCase))
            {
                // Non-administrators get no Administration page, and BuildNavigation also leaves
                // out its root node.
                if (Security.CalteMexSession.IsAdministrator)
                {
                    // The tree path has two segments, so AddTreePath creates a "Storage locations"
                    // child under the Administration root.
                    _pages["Administration.Storage locations"] = new NavigationItem(
                        "Administration.Storage locations",
                        "Storage locations",
                        root,
                        new[] { "Administration", "Storage locations" });
                }

                continue;
            }

            if (top.Equals(ExternalTaxonSearchesPageKey, StringComparison.OrdinalIgnoreCase))
            {
                _pages[top] = new NavigationItem(
                    top,
                    ExternalTaxonSearchesPageKey,
                    root,
                    new[] { top });

                continue;
            }

            if (top.Equals("File locations", StringComparison.OrdinalIgnoreCase))
            {
                _pages[top] = new NavigationItem(
                    top,
                    "File locations",
                    root,
                    new[] { top });

                continue;
            }

            // Names are matched case-insensitively. A top-level entry that DataNode does not
            // expose as a child is skipped without any message.
            DataNode? node = topChildren.FirstOrDefault(a => a.Name.Equals(top, StringComparison.OrdinalIgnoreCase));
            if (node is not null)
            {
                AddOptionPage(top, node);
            }
        }
    }

    /// <summary>
    /// The tree path starts with the raw key rather than the label. AddTreePath finds root nodes by
    /// their text, and BuildNavigation created them with the raw TopLevelOrder strings.
    /// </summary>
    private void AddOptionPage(string topKey, DataNode node)
    {
        string title = LabelFormatter.GetLabel(node.Name);
        NavigationItem page = new(topKey, title, node, new[] { topKey });

        _pages[page.Key] = page;
        AddChildPages(page.Key, page.TreePath, node);
    }

    /// <summary>
    /// Recursively registers a page for every complex descendant. Scalars become rows on their
    /// parent's page, except under TooltipMessage, where each scalar gets its own page. Keys grow
    /// with raw names while paths grow with labels: child "TitleBar" of "UserControlPanels" gets
    /// key "UserControlPanels.TitleBar" and a path of "UserControlPanels" followed by the label of
    /// "TitleBar".
    /// </summary>
    private void AddChildPages(string keyPrefix, string[] pathPrefix, DataNode parent)
    {
        List<DataNode> parentChildren = parent.GetChildren().ToList();
        string[] preferredOrder = GetPreferredChildOrder(parent);
        bool exposeScalarChildrenAsPages = ExposeScalarChildrenAsPages(parent);

        // Listed names come first, in list order; all other names follow alphabetically by label,
        // ignoring case.
        foreach (DataNode child in parentChildren
            .Where(child => child.IsComplex || exposeScalarChildrenAsPages)
            .OrderBy(child => GetSettingOrderIndex(child.Name, preferredOrder))
            .ThenBy(child => LabelFormatter.GetLabel(child.Name), StringComparer.OrdinalIgnoreCase))
        {
            string title = LabelFormatter.GetLabel(child.Name);
            string key = $"{keyPrefix}.{child.Name}";
            string[] childPath = pathPrefix.Concat(new[] { title }).ToArray();

            _pages[key] = new NavigationItem(key, title, child, childPath);

            // Scalar pages under TooltipMessage have no children, so the recursion stops there.
            if (child.IsComplex)
            {
                AddChildPages(key, childPath, child);
            }
        }
    }

    private void BuildNavigation()
    {
        // BeginUpdate and EndUpdate batch all the node changes into a single repaint.
        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        // A root node is created for each TopLevelOrder entry, even one without a page. Such a
        // root has no Tag, so selecting it renders nothing.
        foreach (string top in TopLevelOrder)
        {
            if (top.Equals("Administration", StringComparison.OrdinalIgnoreCase)
                && !Security.CalteMexSession.IsAdministrator)
            {
                continue;
            }

            TreeNode rootNode = new(top)
            {
                Name = top
            };

            _tree.Nodes.Add(rootNode);
        }

        // AddTreePath creates any missing intermediate node, so it does not matter whether a child
        // page is placed before its parent page.
        foreach (NavigationItem page in _pages.Values)
        {
            AddTreePath(page);
        }

        // Auto-expand common containers
        foreach (TreeNode rootNode in _tree.Nodes)
        {
            if (rootNode.Text.Equals("Administration", StringComparison.OrdinalIgnoreCase))
            {
                rootNode.Expand();
            }
            else if (rootNode.Text.Equals("UserControlPanels", StringComparison.OrdinalIgnoreCase))
            {
                rootNode.Expand();

                foreach (TreeNode child in rootNode.Nodes)
                {
                    // The check compares against the node's display text, which is the
                    // LabelFormatter label and not the raw property name.
                    if (child.Text.Equals("Image Selection Control", StringComparison.OrdinalIgnoreCase))
                    {
                        child.Expand();
                    }
                }
            }
        }

        _tree.EndUpdate();
    }

    /// <summary>
    /// Walks or creates one node per path segment, matching text case-insensitively, and stores the
    /// page key in the last node's Tag. Two pages whose paths give identical labels share one node,
    /// and the key added last is the one kept.
    /// </summary>
    private void AddTreePath(NavigationItem page)
    {
        if (page.TreePath.Length == 0)
        {
            return;
        }

        string rootName = page.TreePath[0];
        TreeNode? current = _tree.Nodes
            .Cast<TreeNode>()
            .FirstOrDefault(n => n.Text.Equals(rootName, StringComparison.OrdinalIgnoreCase));

        // A missing root means the top-level was filtered out, as Administration is for
        // non-administrators, so the page gets no node.
        if (current is null)
        {
            return;
        }

        // A single-segment path tags the root node itself, as for "Appearance" or "File
        // locations".
        if (page.TreePath.Length == 1)
        {
            current.Tag = page.Key;
            return;
        }

        foreach (string part in page.TreePath.Skip(1))
        {
            TreeNode? existing = current.Nodes
                .Cast<TreeNode>()
                .FirstOrDefault(n => n.Text.Equals(part, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                existing = new TreeNode(part);
                current.Nodes.Add(existing);
            }

            current = existing;
        }

        current.Tag = page.Key;
    }

    /// <summary>
    /// Searches depth-first, parent before children, and returns the first node with a string Tag.
    /// That node can be a root such as "Appearance" rather than a true leaf. Returns null when no
    /// node carries a key.
    /// </summary>
    private static TreeNode? FindFirstLeaf(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Tag is string)
            {
                return node;
            }

            TreeNode? foundChild = FindFirstLeaf(node.Nodes);
            if (foundChild is not null)
            {
                return foundChild;
            }
        }

        return null;
    }

    /// <summary>
    /// Same walk, but the Tag must equal pageKey, ignoring case. A blank key returns null at once,
    /// so the constructor falls back to the first tagged node.
    /// </summary>
    private static TreeNode? FindFirstLeaf(TreeNodeCollection nodes, string? pageKey)
    {
        if (string.IsNullOrWhiteSpace(pageKey))
        {
            return null;
        }

        foreach (TreeNode node in nodes)
        {
            if (node.Tag is string key && key.Equals(pageKey, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            TreeNode? foundChild = FindFirstLeaf(node.Nodes, pageKey);
            if (foundChild is not null)
            {
                return foundChild;
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the right pane for one page key. fullPath is the TreeView path joined with the
    /// default backslash separator, so "Administration\Storage locations" becomes the breadcrumb
    /// "Administration &gt; Storage locations".
    /// </summary>
    private void RenderPage(string key, string fullPath)
    {
        _breadcrumb.Text = fullPath.Replace("\\", " > ");
        int helpContext = ResolveHelpContextForPage(key);
        // The same context is set on all three right-pane controls, so help opened from any of
        // them resolves to this page's topic.
        Help.WinForms.HtmlHelpService.SetContext(_page, helpContext);
        Help.WinForms.HtmlHelpService.SetContext(_scrollHost, helpContext);
        Help.WinForms.HtmlHelpService.SetContext(_btnPageHelp, helpContext);
        // Built from the breadcrumb, so it must come after the breadcrumb text is updated.
        _btnPageHelp.AccessibleDescription = "Open contextual help for " + _breadcrumb.Text + ".";

        // Layout is suspended while the old editors are removed and the new ones added, so the
        // pane is laid out once.
        _page.SuspendLayout();
        // Controls.Clear removes the old editors without disposing them. The cached taxon-search
        // control depends on this to be added again intact.
        _page.Controls.Clear();

        if (_pages.TryGetValue(key, out NavigationItem? page))
        {
            RenderOptionsPage(page);
        }
        else
        {
            // A key without a page shows a placeholder instead of leaving the pane empty.
            _page.Controls.Add(new Label { Text = "No page.", AutoSize = true });
        }

        _page.ResumeLayout();
        // The scroll position is reset after the new content is in place, so the new page opens at
        // the top instead of at the previous page's offset.
        ResetScrollHostTopForNewPage();
        _scrollHost.PerformLayout();
    }

    /// <summary>
    /// Exact keys are matched first by the switch, which is ordinal and case-sensitive. Anything
    /// else falls through to the prefix chain, which ignores case and is tried in the order
    /// written. For example, "UserControlPanels.RecordIdentity.Foo" has no exact entry, starts with
    /// "UserControlPanels", and gets OptionsUserControlPanels; a key matching no prefix gets
    /// OptionsTree.
    /// </summary>
    private static int ResolveHelpContextForPage(string pageKey)
    {
        // A blank key gets the tree-level help context.
        if (string.IsNullOrWhiteSpace(pageKey))
        {
            return HelpContextIds.OptionsTree;
        }

        return pageKey switch
        {
            "Appearance" => HelpContextIds.OptionsAppearance,
            "CalteMex" => HelpContextIds.OptionsCalteMex,
            "CalteMex.General" => HelpContextIds.OptionsCalteMexGeneral,
            "CalteMex.Dropdowns" => HelpContextIds.OptionsCalteMexDropdowns,
            "External Taxon Searches" => HelpContextIds.FilteringAndSearchingTaxa,
            "UserControlPanels" => HelpContextIds.OptionsUserControlPanels,
            "UserControlPanels.TitleBar" => HelpContextIds.OptionsTitleBars,
            "UserControlPanels.ImageSelectionControl" => HelpContextIds.OptionsImageSelection,
            "UserControlPanels.ImageSelectionControl.Magnifier" => HelpContextIds.OptionsImageSelectionMagnifier,
            "UserControlPanels.ImageSelectionControl.ScaleBar" => HelpContextIds.OptionsImageSelectionScaleBar,
            "UserControlPanels.ImageSelectionControl.Slideshow" => HelpContextIds.OptionsImageSelectionSlideshow,
            "UserControlPanels.ImageSelectionControl.FileSelection" => HelpContextIds.OptionsImageSelectionFileSelection,
            "UserControlPanels.ImageSelectionControl.Appearance" => HelpContextIds.OptionsImageSelectionAppearance,
            "UserControlPanels.ImageSelectionControl.HoverBehavior" => HelpContextIds.OptionsImageSelectionHoverBehavior,
            "UserControlPanels.ScientificClassification" => HelpContextIds.OptionsScientificClassification,
            "UserControlPanels.ScientificClassification.Appearance" => HelpContextIds.OptionsScientificClassificationAppearance,
            "UserControlPanels.ScientificClassification.ToolTip" => HelpContextIds.OptionsScientificClassificationToolTip,
            "UserControlPanels.RecordIdentity" => HelpContextIds.OptionsRecordIdentity,
            "UserControlPanels.RecordIdentity.Appearance" => HelpContextIds.OptionsRecordIdentityAppearance,
            "UserControlPanels.FormationDrawing" => HelpContextIds.OptionsFormationDrawing,
            "UserControlPanels.FormationDrawing.Appearance" => HelpContextIds.OptionsFormationDrawing,
            "UserControlPanels.AcquisitionDetails" => HelpContextIds.OptionsAcquisitionDetails,
            "UserControlPanels.LabelAvery5267" => HelpContextIds.OptionsLabelAvery5267,
            "UserControlPanels.GpsForm" => HelpContextIds.OptionsGpsForm,
            "UserControlPanels.CatalogueMetadata" => HelpContextIds.OptionsCatalogueMetadata,
            "UserControlPanels.EstimatedMonetaryValue" => HelpContextIds.OptionsEstimatedMonetaryValue,
            "UserControlPanels.ObservedLithology" => HelpContextIds.OptionsObservedLithology,
            "UserControlPanels.TaxonomicIdentification" => HelpContextIds.OptionsTaxonomicIdentification,
            "UserControlPanels.PhysicalDescriptionGroup" => HelpContextIds.OptionsPhysicalDescriptionGroup,
            "UserControlPanels.PhysicalDescription" => HelpContextIds.OptionsPhysicalDescription,
            "UserControlPanels.TaphonomySummary" => HelpContextIds.OptionsTaphonomySummary,
            "UserControlPanels.TaphonomyPreservation" => HelpContextIds.OptionsTaphonomyPreservation,
            "UserControlPanels.Preparation" => HelpContextIds.OptionsPreparation,
            "UserControlPanels.MatrixDescription1" => HelpContextIds.OptionsMatrixDescription1,
            "UserControlPanels.MatrixDescription2" => HelpContextIds.OptionsMatrixDescription2,
            "UserControlPanels.PaleoecologicalInterpretation" => HelpContextIds.OptionsPaleoecologicalInterpretation,
            "UserControlPanels.Lithostratigraphic" => HelpContextIds.OptionsLithostratigraphic,
            "UserControlPanels.GeologicalAge" => HelpContextIds.OptionsGeologicalAge,
            "UserControlPanels.MatrixSupport" => HelpContextIds.OptionsMatrixSupport,
            "UserControlPanels.ConservationState" => HelpContextIds.OptionsConservationState,
            "UserControlPanels.ConservationRecommendations" => HelpContextIds.OptionsConservationRecommendations,
            "UserControlPanels.ConditionMonitoring" => HelpContextIds.OptionsConditionMonitoring,
            "UserControlPanels.HandlingAndTransport" => HelpContextIds.OptionsHandlingAndTransport,
            "UserControlPanels.ArticleOrBookReferences" => HelpContextIds.OptionsArticleOrBookReferences,
            "UserControlPanels.WebsiteOrLocaldocReferences" => HelpContextIds.OptionsWebsiteOrLocaldocReferences,
            "UserControlPanels.PublicExhibitLabel" => HelpContextIds.OptionsPublicExhibitLabel,
            "UserControlPanels.ChildrenExhibitLabel" => HelpContextIds.OptionsChildrenExhibitLabel,
            "UserControlPanels.MuseumExibition" => HelpContextIds.OptionsMuseumExibition,
            "UserControlPanels.ScientificValue" => HelpContextIds.OptionsScientificValue,
            "UserControlPanels.DrawingColoring" => HelpContextIds.OptionsDrawingColoring,
            "UserControlPanels.Provenance" => HelpContextIds.OptionsProvenance,
            "UserControlPanels.SiteVisit" => HelpContextIds.OptionsSiteVisit,
            "Tooltip" => HelpContextIds.OptionsTooltip,
            "Tooltip.Message" => HelpContextIds.OptionsLargeTooltipDescriptions,
            "Recovery" => HelpContextIds.OptionsRecovery,
            "Administration.Storage locations" => HelpContextIds.OptionsStorageLocations,
            "File locations" => HelpContextIds.OptionsFileLocations,
            "hiddenSettings" => HelpContextIds.OptionsHiddenSettings,
            "hiddenSettings.SitePanelOrder" => HelpContextIds.OptionsSitePanelOrder,
            _ => pageKey.StartsWith("Appearance", StringComparison.OrdinalIgnoreCase)
                ? HelpContextIds.OptionsAppearance
                : pageKey.StartsWith("UserControlPanels", StringComparison.OrdinalIgnoreCase)
                    ? HelpContextIds.OptionsUserControlPanels
                    : pageKey.StartsWith("Tooltip", StringComparison.OrdinalIgnoreCase)
                        ? HelpContextIds.OptionsTooltip
                        : pageKey.StartsWith("Recovery", StringComparison.OrdinalIgnoreCase)
                            ? HelpContextIds.OptionsRecovery
                            : pageKey.StartsWith("Administration", StringComparison.OrdinalIgnoreCase)
                                ? HelpContextIds.OptionsStorageLocations
                                : pageKey.StartsWith("File locations", StringComparison.OrdinalIgnoreCase)
                                    ? HelpContextIds.OptionsFileLocations
                                    : pageKey.StartsWith("hiddenSettings", StringComparison.OrdinalIgnoreCase)
                                        ? HelpContextIds.OptionsHiddenSettings
                                        : pageKey.StartsWith("CalteMex", StringComparison.OrdinalIgnoreCase)
                                            ? HelpContextIds.OptionsCalteMex
                                            : HelpContextIds.OptionsTree
        };
    }

    /// <summary>
    /// Any exception from resetting the scroll position is swallowed, so rendering a page never
    /// fails on it.
    /// </summary>
    private void ResetScrollHostTopForNewPage()
    {
        try
        {
            _scrollHost.AutoScrollPosition = Point.Empty;
        }
        catch
        {
            // Ignore layout/scroll reset issues while rendering a page.
        }
    }

    /// <summary>
    /// Decides what the page shows. The three synthetic keys get their own content and return
    /// early, a scalar accessor gets a single row, and a complex accessor gets one row per child.
    /// Each branch adds exactly one control to _page.
    /// </summary>
    private void RenderOptionsPage(NavigationItem page)
    {
        OptionsSection section = new()
        {
            Header = page.Title
        };

        if (page.Key.Equals(ExternalTaxonSearchesPageKey, StringComparison.OrdinalIgnoreCase))
        {
            // The taxon-search control needs a typed AppSettings; any other settings type gets an
            // explanatory row instead.
            if (_settings is AppSettings appSettings)
            {
                // Passing MarkDirty lets the control enable Apply when its searches change.
                _externalTaxonSearchesControl ??= new TaxonSearchOptionsPage(appSettings, MarkDirty);
                _page.Controls.Add(_externalTaxonSearchesControl);
                return;
            }

            section.AddRow(new SettingRow
            {
                Title = "Unavailable",
                Description = "External taxon searches require the standard CalteMex application settings."
            });
            _page.Controls.Add(section);
            return;
        }

        if (page.Key.Equals("Administration.Storage locations", StringComparison.OrdinalIgnoreCase))
        {
            section.AddRow(CreateStorageSettingsRow());
            _page.Controls.Add(section);
            return;
        }

        if (page.Key.Equals("File locations", StringComparison.OrdinalIgnoreCase))
        {
            section.AddRow(CreateActiveCollectionLocationsRow());
            _page.Controls.Add(section);
            return;
        }

        // Scalar pages, such as the TooltipMessage children, show only their own value as one row.
        if (!page.Accessor.IsComplex)
        {
            AddSettingRow(section, page.Accessor);
            _page.Controls.Add(section);
            return;
        }

        List<DataNode> children = page.Accessor.GetChildren().ToList();

        // A complex node with no children still gets a row, so the section is not empty.
        if (children.Count == 0)
        {
            section.AddRow(new SettingRow
            {
                Title = "No settings",
                Description = "This section currently has no editable settings."
            });
        }
        else
        {
            AddSettingRows(section, page.Accessor, children);
        }

        // The top "Appearance" page also gets the theme designer row, appended after its regular
        // settings.
        if (page.Key.Equals("Appearance", StringComparison.OrdinalIgnoreCase)
            && _settings is AppSettings appearanceSettings)
        {
            section.AddRow(CreateThemeDesignerRow(appearanceSettings));
        }

        _page.Controls.Add(section);
    }

    /// <summary>
    /// Shows a snapshot of CalteMexStoragePaths.Current taken at render time. ShowStorageManager
    /// reloads the paths and re-renders, which keeps this summary current.
    /// </summary>
    private SettingRow CreateStorageSettingsRow()
    {
        CalteMex.Storage.StoragePathSnapshot paths = CalteMex.Storage.CalteMexStoragePaths.Current;
        FlowLayoutPanel content = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };

        Label summary = new()
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = $"Shared root: {paths.SharedDataRoot}{Environment.NewLine}" +
                   $"Collections default: {paths.CollectionsRoot}{Environment.NewLine}" +
                   $"Backup default: {paths.BackupRoot}"
        };

        // Enabled follows the administrator flag, and ManageStorageLocations_Click checks that
        // flag again.
        Button button = new()
        {
            Text = "Manage Storage Locations...",
            Width = 250,
            Height = 32,
            Enabled = Security.CalteMexSession.IsAdministrator,
            Margin = new Padding(0, 10, 0, 0)
        };
        // Marks the button with the shared-storage feature.
        CalteMex.UI.FeatureUiManager.MarkButton(button, CalteMex.Licensing.CalteMexFeature.SharedStorageAdministration);
        button.Click += ManageStorageLocations_Click;

        content.Controls.Add(summary);
        content.Controls.Add(button);

        return CreateCustomRow(
            "Shared and default folders",
            "Administrator-only shared storage configuration. Paths are validated for read/write access. Phase 2 keeps collections.json, users.json, portable user state, and shared templates in these locations; registered scientific collection folders are not moved automatically.",
            content);
    }

    /// <summary>
    /// Without an active collection, the button is disabled and the text asks the user to select
    /// one first.
    /// </summary>
    private SettingRow CreateActiveCollectionLocationsRow()
    {
        Button button = new()
        {
            Text = "Manage File Locations...",
            Width = 230,
            Height = 32,
            Enabled = _activeCollection is not null
        };
        button.Click += ManageActiveCollectionLocations_Click;

        string currentFolders = _activeCollection is null
            ? "Select an active collection before managing shared image, document, drawing, map, and media folders."
            : $"Manage the shared folders used by '{_activeCollection.DisplayName}'. Changing a registered folder reconnects every path stored with its stable location ID.";

        return CreateCustomRow(
            "Active collection locations",
            currentFolders,
            button);
    }

    private SettingRow CreateThemeDesignerRow(AppSettings appSettings)
    {
        Button button = new()
        {
            Text = "Open Theme Designer...",
            Width = 220,
            Height = 32
        };
        // Opens the designer modally on the same AppSettings instance. Whatever its result, the
        // current theme then becomes the saved baseline, so a later Cancel of this dialog keeps
        // it. Apply is reset, and the Appearance page is rebuilt so its theme row reflects changes
        // made in the designer.
        button.Click += delegate
        {
            using Theming.ThemeDesignerForm form = new(appSettings);
            _ = form.ShowDialog(this);
            _lastSavedTheme = ReadCurrentTheme();
            MarkClean();
            RenderPage("Appearance", "Appearance");
        };

        return CreateCustomRow(
            "Custom themes",
            "Create, duplicate, edit, preview, delete, and apply custom themes. Built-in themes remain protected and can be used as templates.",
            button);
    }

    /// <summary>
    /// Uses the same ordering as AddChildPages, so rows and tree children appear in matching order.
    /// </summary>
    private void AddSettingRows(OptionsSection section, DataNode parent, List<DataNode> children)
    {
        string[] preferredOrder = GetPreferredChildOrder(parent);

        foreach (DataNode child in children
            .OrderBy(child => GetSettingOrderIndex(child.Name, preferredOrder))
            .ThenBy(child => LabelFormatter.GetLabel(child.Name), StringComparer.OrdinalIgnoreCase))
        {
            AddSettingRow(section, child);
        }
    }

    private void AddSettingRow(OptionsSection section, DataNode child)
    {
        SettingRow? row = CreateSettingRow(child);
        if (row is not null)
        {
            section.AddRow(row);
        }
    }

    /// <summary>
    /// Picks an editor from the node's value type after unwrapping Nullable&lt;T&gt;, testing in a
    /// fixed order. The order is: read-only scalar as a label, then bool, int,
    /// double/float/decimal, enum, then string (with a colour picker when the text looks like a hex
    /// colour), then nested object, and finally a label for any other type. Example: a writable
    /// int? property gets CreateIntRow.
    /// </summary>
    private SettingRow? CreateSettingRow(DataNode child)
    {
        string title = LabelFormatter.GetLabel(child.Name);
        string description = BuildHumanDescription(child);
        Type t = child.GetValueType();
        Type underlying = Nullable.GetUnderlyingType(t) ?? t;

        // Read-only is tested first, so a read-only bool is shown as text rather than as a
        // checkbox whose change could not be written.
        if (!child.CanWrite && !child.IsComplex)
        {
            return CreateCustomRow(title, description, new Label
            {
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Text = child.GetValueText(),
                ForeColor = SystemColors.ControlText
            });
        }

        if (underlying == typeof(bool))
            return CreateBoolRow(title, description, child);

        if (underlying == typeof(int))
            return CreateIntRow(title, description, child);

        if (underlying == typeof(double) || underlying == typeof(float) || underlying == typeof(decimal))
            return CreateNumberRow(title, description, child);

        if (underlying.IsEnum)
            return CreateEnumRow(title, description, child, underlying);

        if (underlying == typeof(string))
        {
            // The colour decision uses the value at render time, so an empty string gets a plain
            // text box.
            if (LooksLikeColor(child.GetValueText()))
            {
                return CreateColorRow(title, description, child);
            }

            return CreateTextRow(title, description, child);
        }

        if (child.IsComplex)
        {
            return new SettingRow
            {
                Title = title,
                Description = description + " Open this node in the tree to edit nested settings.",
                Editor = new Label
                {
                    AutoSize = true,
                    Text = "(contains nested settings)"
                }
            };
        }

        return new SettingRow
        {
            Title = title,
            Description = description,
            Editor = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(450, 0),
                Text = child.GetValueText()
            }
        };
    }

    /// <summary>
    /// Returns fixed text for a few named settings, then text based on the parent or grandparent
    /// name; the first matching rule wins. The grandparent rule covers settings directly inside a
    /// panel under UserControlPanels. TitleBar children match their own rule before they can reach
    /// it.
    /// </summary>
    private string BuildHumanDescription(DataNode node)
    {
        if (node.Name.Equals("CurrentEdition", StringComparison.OrdinalIgnoreCase)
            || node.Name.Equals("LicenseStatus", StringComparison.OrdinalIgnoreCase)
            || node.Name.Equals("ProTrialStatus", StringComparison.OrdinalIgnoreCase))
            return "Read-only edition information derived from the active Free / signed Pro / signed Institutional license state. Free users can preview paid capabilities through non-editable screenshots.";

        if (node.Name.Equals("FeatureAccessMode", StringComparison.OrdinalIgnoreCase))
            return "Read-only status of the active Phase 6 entitlement layer. Free, Pro Personal, and Institutional feature rules are enforced centrally; Help remains available in every edition and collection data is preserved across edition changes.";

        if (node.Name.Equals("ShowSuccessfulStartupIndexingSummary", StringComparison.OrdinalIgnoreCase))
            return "Show the indexing summary when every specimen/site JSON loads successfully. Any load failure is always reported even when this option is disabled.";

        // The Theme text applies only when the parent is named Appearance.
        if (node.Parent?.Name.Equals("Appearance", StringComparison.OrdinalIgnoreCase) == true && node.Name.Equals("Theme", StringComparison.OrdinalIgnoreCase))
            return "Choose a built-in CalteMex theme or select Custom Theme after creating one in the Theme Designer. The selection is saved application-wide.";

        if (node.Parent?.Name.Equals("PanelVisibility", StringComparison.OrdinalIgnoreCase) == true)
            return $"Show or hide the panel '{LabelFormatter.GetLabel(node.Name)}'.";

        if (node.Parent?.Name.Equals("TooltipMessage", StringComparison.OrdinalIgnoreCase) == true)
            return $"Tooltip text for '{LabelFormatter.GetLabel(node.Name)}'.";

        if (node.Parent?.Name.Equals("Option", StringComparison.OrdinalIgnoreCase) == true)
            return $"Default visibility/behavior setting stored under CalteMex > General > Option for '{LabelFormatter.GetLabel(node.Name)}'.";

        if (node.Parent?.Name.Equals("Index", StringComparison.OrdinalIgnoreCase) == true)
            return $"Default index column layout setting for '{LabelFormatter.GetLabel(node.Name)}'.";

        if (node.Parent?.Name.Equals("TitleBar", StringComparison.OrdinalIgnoreCase) == true)
            return $"Shared title-bar setting for all CalteMex user controls: {LabelFormatter.GetLabel(node.Name)}.";

        if (node.Parent?.Parent?.Name.Equals("UserControlPanels", StringComparison.OrdinalIgnoreCase) == true)
            return $"Setting for '{LabelFormatter.GetLabel(node.Parent.Name)}'.";

        return $"Setting: {LabelFormatter.GetLabel(node.Name)}";
    }

    /// <summary>
    /// Checked is set in the initializer before the handler is attached, so building the row
    /// neither writes the value nor marks the dialog dirty.
    /// </summary>
    private SettingRow CreateBoolRow(string title, string description, DataNode accessor)
    {
        CheckBox cb = new()
        {
            AutoSize = true,
            Checked = accessor.GetValueAsBool()
        };

        cb.CheckedChanged += delegate
        {
            accessor.SetBool(cb.Checked);
            MarkDirty();
        };

        return CreateCustomRow(title, description, cb);
    }

    /// <summary>
    /// Parses invariant-culture integers on every keystroke. Text that does not parse, such as
    /// "12a" or an empty box, stays in the box but is neither written nor counted as a change. "-5"
    /// parses and is written.
    /// </summary>
    private SettingRow CreateIntRow(string title, string description, DataNode accessor)
    {
        TextBox tb = CreateStandardTextBox(220, accessor.GetValueText());
        tb.TextChanged += delegate
        {
            if (int.TryParse(tb.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value))
            {
                accessor.SetValue(value);
                MarkDirty();
            }
        };

        return CreateCustomRow(title, description, tb);
    }

    /// <summary>
    /// The value type is read again on each change to pick the matching parser. Float style with
    /// the invariant culture accepts "1.5" and "2e3" but rejects "1,5", because thousands
    /// separators are not allowed; rejected text is not written.
    /// </summary>
    private SettingRow CreateNumberRow(string title, string description, DataNode accessor)
    {
        TextBox tb = CreateStandardTextBox(220, accessor.GetValueText());
        tb.TextChanged += delegate
        {
            Type type = Nullable.GetUnderlyingType(accessor.GetValueType()) ?? accessor.GetValueType();
            if (type == typeof(double) && double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double doubleValue))
            {
                accessor.SetValue(doubleValue);
                MarkDirty();
                return;
            }

            if (type == typeof(float) && float.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatValue))
            {
                accessor.SetValue(floatValue);
                MarkDirty();
                return;
            }

            if (type == typeof(decimal) && decimal.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal decimalValue))
            {
                accessor.SetValue(decimalValue);
                MarkDirty();
            }
        };

        return CreateCustomRow(title, description, tb);
    }

    private SettingRow CreateEnumRow(string title, string description, DataNode accessor, Type enumType)
    {
        ComboBox cbo = new()
        {
            Width = 300,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(EnumOption.DisplayName)
        };

        // One option for each defined enum value, in the order Enum.GetValues returns them.
        EnumOption[] values = Enum.GetValues(enumType)
            .Cast<object>()
            .ToArray()
            .Select(v => new EnumOption(v, GetEnumFriendlyName(enumType, v)))
            .ToArray();

        cbo.Items.AddRange(values);

        string current = accessor.GetValueText();
        // Matches the current value text against enum names, ignoring case; if nothing matches,
        // the first option is shown. The selection happens before the handler is attached, so the
        // shown value is not written back until the user picks one.
        cbo.SelectedItem = values.FirstOrDefault(v => string.Equals(v.Value.ToString(), current, StringComparison.OrdinalIgnoreCase))
            ?? values.FirstOrDefault();

        cbo.SelectedIndexChanged += delegate
        {
            if (cbo.SelectedItem is EnumOption opt)
            {
                // SetRawValue receives the boxed enum value itself, not its name.
                accessor.SetRawValue(opt.Value);
                MarkDirty();
            }
        };

        return CreateCustomRow(title, description, cbo);
    }

    /// <summary>
    /// Uses a non-blank [Description] on the enum field when one exists, otherwise the formatter
    /// label of the name. A combined flags value such as "A, B" has no field of that name, so it
    /// falls back to the label.
    /// </summary>
    private static string GetEnumFriendlyName(Type enumType, object value)
    {
        string raw = value.ToString() ?? string.Empty;
        FieldInfo? field = enumType.GetField(raw, BindingFlags.Public | BindingFlags.Static);
        DescriptionAttribute? desc = field?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .OfType<DescriptionAttribute>()
            .FirstOrDefault();

        return !string.IsNullOrWhiteSpace(desc?.Description) ? desc!.Description : LabelFormatter.GetLabel(raw);
    }

    private SettingRow CreateTextRow(string title, string description, DataNode accessor)
    {
        string current = accessor.GetValueText();
        // Decided once, from the name and the value at render time; the box does not switch modes
        // while the user types.
        bool multiline = LikelyWantsMultiline(accessor.Name, current);

        TextBox tb = new()
        {
            Width = 450,
            Text = current,
            Multiline = multiline,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            Height = multiline ? 100 : 26
        };

        // Every keystroke writes the full text; strings get no validation.
        tb.TextChanged += delegate
        {
            accessor.SetString(tb.Text);
            MarkDirty();
        };

        return CreateCustomRow(title, description, tb);
    }

    /// <summary>
    /// The text box is the single source of the value. The picker writes into it, and its
    /// TextChanged handler stores the setting and refreshes the swatch.
    /// </summary>
    private SettingRow CreateColorRow(string title, string description, DataNode accessor)
    {
        FlowLayoutPanel container = new()
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };

        TextBox tb = CreateStandardTextBox(160, accessor.GetValueText());

        Panel preview = new()
        {
            Width = 28,
            Height = 26,
            Margin = new Padding(8, 0, 0, 0),
            BorderStyle = BorderStyle.FixedSingle
        };

        Button pick = new()
        {
            Text = "...",
            Width = 36,
            Height = 26,
            Margin = new Padding(6, 0, 0, 0)
        };

        // FromHtml throws on text it cannot parse, such as a half-typed "#12", and the swatch then
        // falls back to the system control colour.
        void RefreshPreview()
        {
            try
            {
                preview.BackColor = ColorTranslator.FromHtml(tb.Text);
            }
            catch
            {
                preview.BackColor = SystemColors.Control;
            }
        }

        tb.TextChanged += delegate
        {
            accessor.SetString(tb.Text);
            RefreshPreview();
            MarkDirty();
        };

        pick.Click += delegate
        {
            using ColorDialog dlg = new();
            try
            {
                // The colour dialog opens on the current colour, or on black when the text does
                // not parse.
                dlg.Color = ColorTranslator.FromHtml(tb.Text);
            }
            catch
            {
                dlg.Color = Color.Black;
            }

            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Assigning Text raises TextChanged, which stores the value, updates the swatch and
            // marks the dialog dirty. A cancelled dialog changes nothing.
            tb.Text = ColorTranslator.ToHtml(dlg.Color);
        };

        // Paints the initial swatch without writing the setting or marking the dialog dirty.
        RefreshPreview();

        container.Controls.Add(tb);
        container.Controls.Add(preview);
        container.Controls.Add(pick);

        return CreateCustomRow(title, description, container);
    }

    private static TextBox CreateStandardTextBox(int width, string text)
    {
        return new TextBox
        {
            Width = width,
            Text = text
        };
    }

    private static SettingRow CreateCustomRow(string title, string description, Control editor)
    {
        return new SettingRow
        {
            Title = title,
            Description = description,
            Editor = editor
        };
    }

    /// <summary>
    /// True when the name contains "Message" or "Tooltip", or the value has a line break, is longer
    /// than 120 characters, or starts as RTF text. A 121-character value gets a 100-pixel box with
    /// a vertical scrollbar; a 120-character one stays on a single line.
    /// </summary>
    private static bool LikelyWantsMultiline(string name, string value)
    {
        return name.Contains("Message", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Tooltip", StringComparison.OrdinalIgnoreCase)
            || value.Contains('\n')
            || value.Contains('\r')
            || value.Length > 120
            || value.StartsWith("{\\rtf1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Apply's Enabled state follows the flag set here and in MarkClean.
    /// </summary>
    private void MarkDirty()
    {
        _dirty = true;
        _btnApply.Enabled = true;
    }

    private void MarkClean()
    {
        _dirty = false;
        _btnApply.Enabled = false;
    }

    /// <summary>
    /// Saves the taxon searches first, then the settings. AppSettings goes through
    /// AppSettingsStore.Save with ApplyUserInterface. Any other type is saved by finding, through
    /// reflection, a type named AppSettingsStore among the loaded assemblies and calling its public
    /// static Save. Both paths then refresh the theme baseline and the collapsible panels of open
    /// specimen windows. Exceptions propagate to TrySaveSettings.
    /// </summary>
    private void SaveSettings()
    {
        _externalTaxonSearchesControl?.SaveSearches();

        if (GetAppSettingsOrNull() is AppSettings appSettings)
        {
            AppSettingsStore.Save(
                appSettings,
                AppSettingsSaveOptions.ApplyUserInterface);

            _lastSavedTheme = ReadCurrentTheme();

            WinFormsMdiPrototype.ScientificClassificationViewForm
                .RefreshCollapsiblePanelsInOpenSpecimenWindows();

            // Returning here skips the reflection fallback.
            return;
        }

        // Fallback so Options can still save bespoke AppSettings-like types.
        MethodInfo? storeSave = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a =>
            {
                // Assemblies whose types cannot be loaded are skipped rather than ending the
                // search.
                try
                {
                    return a.GetTypes();
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            })
            .FirstOrDefault(t => t.Name == "AppSettingsStore")
            ?.GetMethod("Save", BindingFlags.Public | BindingFlags.Static);

        ParameterInfo[] parameters = storeSave?.GetParameters() ?? Array.Empty<ParameterInfo>();

        // Only a Save taking one or two parameters is called. With any other shape, nothing is
        // written, but the lines after this still run.
        if (storeSave is not null && parameters.Length == 1)
        {
            storeSave.Invoke(null, new object[] { _settings });
        }
        else if (storeSave is not null && parameters.Length == 2)
        {
            // A parameter without a default reports DBNull as its DefaultValue. That case, and a
            // null default, both pass Type.Missing instead.
            object optional = parameters[1].DefaultValue is DBNull ? System.Type.Missing : parameters[1].DefaultValue ?? System.Type.Missing;
            storeSave.Invoke(null, new object[] { _settings, optional });
        }

        _lastSavedTheme = ReadCurrentTheme();

        WinFormsMdiPrototype.ScientificClassificationViewForm
            .RefreshCollapsiblePanelsInOpenSpecimenWindows();
    }

    private AppSettings? GetAppSettingsOrNull() => _settings as AppSettings;

    /// <summary>
    /// A settings object that is not AppSettings reports RegularWindows. For AppSettings, a missing
    /// Appearance object is created, and the stored theme is passed through the catalog's
    /// Normalize.
    /// </summary>
    private Theming.CalteMexTheme ReadCurrentTheme()
    {
        if (GetAppSettingsOrNull() is not AppSettings appSettings)
        {
            return Theming.CalteMexTheme.RegularWindows;
        }

        appSettings.Appearance ??= new ApplicationAppearanceSettings();
        return Theming.CalteMexThemeCatalog.Normalize(appSettings.Appearance.Theme);
    }

    /// <summary>
    /// Writes the baseline back into the settings held in memory only; nothing is saved here.
    /// </summary>
    private void RestorePersistedTheme()
    {
        if (GetAppSettingsOrNull() is not AppSettings appSettings)
        {
            return;
        }

        appSettings.Appearance ??= new ApplicationAppearanceSettings();
        appSettings.Appearance.Theme = _lastSavedTheme;
    }

    /// <summary>
    /// Runs on every close. Unless the OK button set DialogResult to OK after a successful save,
    /// the theme is put back.
    /// </summary>
    private void OptionsDialog_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (DialogResult != DialogResult.OK)
        {
            RestorePersistedTheme();
        }
    }

    /// <summary>
    /// Chooses by the parent's own name, not its full path, so any node named "Appearance" at any
    /// depth, such as one under ImageSelectionControl, uses AppearanceOrder.
    /// </summary>
    private static string[] GetPreferredChildOrder(DataNode parent)
    {
        string name = parent.Name;

        if (name.Equals("Appearance", StringComparison.OrdinalIgnoreCase))
            return AppearanceOrder;

        if (name.Equals("CalteMex", StringComparison.OrdinalIgnoreCase))
            return CalteMexOrder;

        if (name.Equals("General", StringComparison.OrdinalIgnoreCase))
            return GeneralOrder;

        if (name.Equals("Collumn", StringComparison.OrdinalIgnoreCase))
            return CollumnOrder;

        if (name.Equals("UserControlPanels", StringComparison.OrdinalIgnoreCase))
            return ControlPanelOrder;

        if (name.Equals("ImageSelectionControl", StringComparison.OrdinalIgnoreCase))
            return ImageSelectionOrder;

        if (name.Equals("TitleBar", StringComparison.OrdinalIgnoreCase))
            return TitleBarOrder;

        if (name.Equals("hiddenSettings", StringComparison.OrdinalIgnoreCase))
            return HiddenSettingsOrder;

        return Array.Empty<string>();
    }

    /// <summary>
    /// Only TooltipMessage turns its scalar children into separate pages.
    /// </summary>
    private static bool ExposeScalarChildrenAsPages(DataNode parent)
    {
        return parent.Name.Equals("TooltipMessage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the name's position in the list, ignoring case, or int.MaxValue when it is absent.
    /// With CalteMexOrder, "General" gives 0, "dropdowns" gives 1, and any other name gives
    /// int.MaxValue.
    /// </summary>
    private static int GetSettingOrderIndex(string settingName, string[] preferredOrder)
    {
        for (int i = 0; i < preferredOrder.Length; i++)
        {
            if (preferredOrder[i].Equals(settingName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Accepts "#" plus six or eight characters after trimming, so "#123456" (length 7) passes and
    /// "#123" (length 4) does not. The digits themselves are not checked.
    /// </summary>
    private static bool LooksLikeColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        value = value.Trim();
        return value.StartsWith("#", StringComparison.Ordinal)
            && (value.Length == 7 || value.Length == 9);
    }

    /// <summary>
    /// Pairs a boxed enum value with its display text. ToString returns the display text as well,
    /// matching the DisplayMember set on the combo box.
    /// </summary>
    private sealed class EnumOption
    {
        public EnumOption(object value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public object Value { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Nodes without a string Tag are grouping nodes; selecting one leaves the current page in
    /// place.
    /// </summary>
    private void Tree_AfterSelect(object? sender, TreeViewEventArgs e)
    {
        if (e.Node?.Tag is string key)
        {
            RenderPage(key, e.Node.FullPath);
        }
    }

    /// <summary>
    /// The dialog is marked clean only after a successful save, so a failed Apply keeps Apply
    /// enabled.
    /// </summary>
    private void Apply_Click(object? sender, EventArgs e)
    {
        if (!TrySaveSettings()) return;
        MarkClean();
    }

    private void Ok_Click(object? sender, EventArgs e)
    {
        // A failed save is reported and the dialog stays open.
        if (!TrySaveSettings()) return;
        // DialogResult is set before Close, so FormClosing keeps the newly saved theme.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// FormClosing then restores the last saved theme.
    /// </summary>
    private void Cancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Any exception from saving is shown in a message box and reported as false, so neither Apply
    /// nor OK goes ahead.
    /// </summary>
    private bool TrySaveSettings()
    {
        try
        {
            SaveSettings();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Checks the administrator flag again in case the button was reached while the flag was false.
    /// </summary>
    private void ManageStorageLocations_Click(object? sender, EventArgs e)
    {
        if (!Security.CalteMexSession.IsAdministrator)
        {
            return;
        }

        // Runs ShowStorageManager through FeatureUiManager.Execute, with the shared-storage
        // feature and the View operation.
        UI.FeatureUiManager.Execute(this, CalteMex.Licensing.CalteMexFeature.SharedStorageAdministration, ShowStorageManager, null, CalteMex.Licensing.EntitlementOperation.View);
    }

    private void ShowStorageManager()
    {
        using CalteMex.Storage.StorageLocationsForm form = new();
        // Only an OK result reloads the storage paths and re-renders the page, so the summary
        // shows the new folders.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            CalteMex.Storage.CalteMexStoragePaths.Reload();
            RenderPage("Administration.Storage locations", "Administration\\Storage locations");
        }
    }

    /// <summary>
    /// The form's result is ignored, and this page is not re-rendered afterwards.
    /// </summary>
    private void ManageActiveCollectionLocations_Click(object? sender, EventArgs e)
    {
        if (_activeCollection is null)
        {
            return;
        }

        using Collections.FileLocationsForm form = new(
            _activeCollection,
            _prepareForPathMigration,
            _pathMigrationCompleted);
        _ = form.ShowDialog(this);
    }
}

/*
 * Hosts a local HTML help viewer: a split window with Contents, Index, Search and Favorites tabs
 * on the left and a WebBrowser showing topic files on the right, all backed by one HelpRepository.
 * Tree picks, index, search and favorite picks, history, toolbar, menu, keys and links clicked
 * inside a page all reach the private OpenTopic. OpenTopic resolves the file through the
 * repository, updates the back and forward stacks, navigates the browser and syncs the tree, title
 * and status bar. Two flags coordinate with control events: _allowBrowserNavigation lets the
 * form's own loads through the Navigating handler until the document completes, and
 * _suppressTreeNavigation keeps programmatic tree selection from counting as a user pick. The
 * constructor builds every control before filling them and ordering their docking, and the default
 * topic opens on Shown only if no topic was opened before.
 */
using CalteMex.Help.Core;
using System.Diagnostics;
using System.Windows.Forms;

namespace CalteMex.Help.WinForms;

public sealed class HelpViewerForm : Form
{
	private readonly HelpRepository _repository;
	private readonly HelpSearchEngine _searchEngine;
	private readonly FavoritesStore _favorites;
	/// <summary>
	/// Maps each topic file name, ignoring case, to its contents tree node so an opened topic can
	/// be selected in the tree; filled by CreateTreeNode, where a file listed twice keeps the node
	/// visited last.
	/// </summary>
	private readonly Dictionary<string, TreeNode> _tocNodes = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Back and forward history of file names. Example: opening A, B, C gives back [A, B]; GoBack
	/// gives back [A], forward [C], current B; opening D then gives back [A, B] and an empty
	/// forward stack.
	/// </summary>
	private readonly Stack<string> _backHistory = new();
	private readonly Stack<string> _forwardHistory = new();
	private readonly SplitContainer _split = new();
	private readonly TabControl _navigationTabs = new();
	private readonly TreeView _contentsTree = new();
	private readonly TextBox _indexFilter = new();
	private readonly ListBox _indexKeywords = new();
	private readonly ListBox _indexTopics = new();
	private readonly TextBox _searchText = new();
	private readonly Button _searchButton = new();
	private readonly ListView _searchResults = new();
	private readonly TextBox _searchPreview = new();
	private readonly ListView _favoritesList = new();
	private readonly WebBrowser _browser = new();
	private readonly ToolStrip _toolStrip = new();
	private readonly ToolStripButton _backButton = new("← Back");
	private readonly ToolStripButton _forwardButton = new("Forward →");
	private readonly ToolStripButton _homeButton = new("⌂ Home");
	private readonly ToolStripButton _favoriteButton = new("☆ Favorite");
	private readonly ToolStripTextBox _quickSearch = new();
	private readonly ToolStripButton _quickSearchButton = new("Search");
	private readonly ToolStripDropDownButton _textSizeButton = new("Text 100%");
	private readonly ToolStripButton _printButton = new("Print preview");
	private readonly StatusStrip _statusStrip = new();
	private readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
	private readonly ToolStripStatusLabel _versionLabel = new();
	/// <summary>
	/// File name of the shown topic, null until the first topic opens; it is set before the browser
	/// loads, so OpenTopic and the Navigating handler compare against the new topic.
	/// </summary>
	private string? _currentFile;
	/// <summary>
	/// True from OpenTopic's own Navigate call until DocumentCompleted, so BrowserOnNavigating lets
	/// that load through and intercepts only navigation started inside the page.
	/// </summary>
	private bool _allowBrowserNavigation;
	/// <summary>
	/// Set only while SelectContentsNode selects a node, so the tree's AfterSelect handler doesn't
	/// reopen the topic that caused the selection.
	/// </summary>
	private bool _suppressTreeNavigation;
	/// <summary>
	/// Zoom applied to each loaded page body; SetZoom keeps it between 75 and 200.
	/// </summary>
	private int _zoomPercent = 100;

	/// <summary>
	/// favoritesRoot is handed to FavoritesStore unchanged. The builders run before the Populate
	/// calls because those fill the controls the builders configure.
	/// </summary>
	public HelpViewerForm(HelpRepository repository, string? favoritesRoot = null)
	{
		_repository = repository ?? throw new ArgumentNullException(nameof(repository));
		_searchEngine = new HelpSearchEngine(repository);
		_favorites = new FavoritesStore(favoritesRoot);

		Text = repository.Package.HelpTitle;
		Icon = SystemIcons.Information;
		StartPosition = FormStartPosition.CenterScreen;
		MinimumSize = new Size(900, 620);
		Size = new Size(1280, 820);
		KeyPreview = true;

		BuildMenu();
		BuildToolStrip();
		BuildNavigationPane();
		BuildBrowser();
		BuildStatusStrip();
		PopulateContents();
		PopulateIndex();
		RefreshFavorites();
		// Runs after every builder has added its control. Docking runs from the highest child index
		// down, so the menu, tool and status strips take their edges before the split fills the rest.
		ArrangeDockOrder();

		// Opens the default topic only if nothing was opened before the form appeared, for example
		// through OpenContext; no history entry is made because no topic came before it.
		Shown += (_, _) =>
		{
			if (_currentFile is null)
			{
				OpenTopic(_repository.Package.DefaultTopic, addToHistory: false);
			}
		};
		KeyDown += OnViewerKeyDown;
	}

	/// <summary>
	/// Null until a topic has been opened.
	/// </summary>
	public string? CurrentTopicFile => _currentFile;

	public void OpenHome()
	{
		OpenTopic(_repository.Package.DefaultTopic);
	}

	/// <summary>
	/// A context id with no topic opens the default topic instead of showing the not-registered
	/// warning.
	/// </summary>
	public void OpenContext(int contextId)
	{
		HelpTopic topic = _repository.FindContext(contextId);
		OpenTopic(topic?.FileName ?? _repository.Package.DefaultTopic);
	}

	public void OpenTopic(string fileName)
	{
		OpenTopic(fileName, addToHistory: true);
	}

	public void Search(string query)
	{
		// Index 2 is the Search tab, the third page added in BuildNavigationPane. The query is
		// copied into both search boxes so the toolbar and the tab show the same text.
		_navigationTabs.SelectedIndex = 2;
		_searchText.Text = query;
		_quickSearch.Text = query;
		ExecuteSearch(query);
	}

	private void ArrangeDockOrder()
	{
		if (MainMenuStrip is not null)
		{
			Controls.SetChildIndex(MainMenuStrip, 3);
		}

		Controls.SetChildIndex(_toolStrip, 2);
		Controls.SetChildIndex(_statusStrip, 1);
		Controls.SetChildIndex(_split, 0);
	}

	private void BuildMenu()
	{
		var menu = new MenuStrip();
		var file = new ToolStripMenuItem("&File");
		file.DropDownItems.Add("Print pre&view", null, (_, _) => PrintPreview());
		file.DropDownItems.Add("Open topic in default &browser", null, (_, _) => OpenInExternalBrowser());
		file.DropDownItems.Add(new ToolStripSeparator());
		file.DropDownItems.Add("&Close", null, (_, _) => Close());

		var navigate = new ToolStripMenuItem("&Navigate");
		var back = new ToolStripMenuItem("&Back", null, (_, _) => GoBack()) { ShortcutKeys = Keys.Alt | Keys.Left };
		var forward = new ToolStripMenuItem("&Forward", null, (_, _) => GoForward()) { ShortcutKeys = Keys.Alt | Keys.Right };
		var home = new ToolStripMenuItem("&Home", null, (_, _) => OpenHome()) { ShortcutKeys = Keys.Alt | Keys.Home };
		var favorite = new ToolStripMenuItem("Add or remove &favorite", null, (_, _) => ToggleFavorite()) { ShortcutKeys = Keys.Control | Keys.D };
		navigate.DropDownItems.Add(back);
		navigate.DropDownItems.Add(forward);
		navigate.DropDownItems.Add(home);
		navigate.DropDownItems.Add(new ToolStripSeparator());
		navigate.DropDownItems.Add(favorite);

		var view = new ToolStripMenuItem("&View");
		// The toolbar's text size drop-down offers the same five sizes; each item passes its own
		// percent to SetZoom.
		foreach (int percent in new[] { 90, 100, 110, 125, 150 })
		{
			int captured = percent;
			view.DropDownItems.Add($"Text {percent}%", null, (_, _) => SetZoom(captured));
		}

		var help = new ToolStripMenuItem("&Help");
		help.DropDownItems.Add("About CalteMex Help", null, (_, _) =>
			MessageBox.Show(this,
				$"{_repository.Package.HelpTitle}\n\n" +
				$"Version: {_repository.Package.ContentVersion}\n" +
				$"Topics: {_repository.Topics.Count}\n" +
				"Local searchable HTML help with contextual F1 support.",
				"About CalteMex Help",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information));

		menu.Items.AddRange(new ToolStripItem[] { file, navigate, view, help });
		// Setting MainMenuStrip is what lets ArrangeDockOrder find the menu later.
		MainMenuStrip = menu;
		Controls.Add(menu);
	}

	private void BuildToolStrip()
	{
		_toolStrip.GripStyle = ToolStripGripStyle.Hidden;
		_toolStrip.Dock = DockStyle.Top;
		_toolStrip.Padding = new Padding(6, 3, 6, 3);

		_backButton.Click += (_, _) => GoBack();
		_forwardButton.Click += (_, _) => GoForward();
		_homeButton.Click += (_, _) => OpenHome();
		_favoriteButton.Click += (_, _) => ToggleFavorite();

		_quickSearch.AutoSize = false;
		_quickSearch.Width = 260;
		// Mono lays a tool strip text box out at the width of its text, none while it is empty.
		_quickSearch.TextBox.MinimumSize = new Size(_quickSearch.Width, 0);
		_quickSearch.ToolTipText = ToolTipTextFormatter.Wrap("Search all CalteMex Help topics");
		// Enter runs a full search, which also switches to the Search tab; SuppressKeyPress keeps
		// the key from reaching the text box.
		_quickSearch.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				Search(_quickSearch.Text);
			}
		};
		_quickSearchButton.Click += (_, _) => Search(_quickSearch.Text);
		_printButton.Click += (_, _) => PrintPreview();

		foreach (int percent in new[] { 90, 100, 110, 125, 150 })
		{
			int captured = percent;
			_textSizeButton.DropDownItems.Add($"{percent}%", null, (_, _) => SetZoom(captured));
		}

		_toolStrip.Items.AddRange(new ToolStripItem[]
		{
			_backButton,
			_forwardButton,
			_homeButton,
			new ToolStripSeparator(),
			_favoriteButton,
			new ToolStripSeparator(),
			new ToolStripLabel("Find:"),
			_quickSearch,
			_quickSearchButton,
			new ToolStripSeparator(),
			_textSizeButton,
			_printButton
		});

		Controls.Add(_toolStrip);
	}

	private void BuildNavigationPane()
	{
		_split.Dock = DockStyle.Fill;
		// SplitContainer rejects minimum sizes and a splitter distance that don't fit its current
		// size, so it gets at least 1000 by 650 before 240, 420 and 330 are set; docking then
		// resizes it to the form.
		_split.Size = new Size(
			Math.Max(1000, ClientSize.Width),
			Math.Max(650, ClientSize.Height));
		_split.FixedPanel = FixedPanel.Panel1;
		_split.Panel1MinSize = 240;
		_split.Panel2MinSize = 420;
		_split.SplitterDistance = 330;
		_split.BackColor = SystemColors.ControlDark;

		_navigationTabs.Dock = DockStyle.Fill;
		_navigationTabs.Padding = new Point(14, 5);
		_navigationTabs.TabPages.Add(BuildContentsTab());
		_navigationTabs.TabPages.Add(BuildIndexTab());
		_navigationTabs.TabPages.Add(BuildSearchTab());
		_navigationTabs.TabPages.Add(BuildFavoritesTab());

		_split.Panel1.Controls.Add(_navigationTabs);
		Controls.Add(_split);
	}

	private TabPage BuildContentsTab()
	{
		var page = new TabPage("Contents");
		_contentsTree.Dock = DockStyle.Fill;
		_contentsTree.HideSelection = false;
		_contentsTree.FullRowSelect = true;
		_contentsTree.ShowLines = true;
		_contentsTree.AfterSelect += (_, e) =>
		{
			// Node tags hold the topic file name from CreateTreeNode. Selecting the node of the
			// topic already shown makes OpenTopic only activate the form.
			if (!_suppressTreeNavigation && e.Node?.Tag is string file)
			{
				OpenTopic(file);
			}
		};
		// Double-click only expands or collapses; the first click already opened the topic through
		// AfterSelect.
		_contentsTree.NodeMouseDoubleClick += (_, e) => e.Node?.Toggle();
		page.Controls.Add(_contentsTree);
		return page;
	}

	private TabPage BuildIndexTab()
	{
		var page = new TabPage("Index");
		var layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			RowCount = 3,
			ColumnCount = 1,
			Padding = new Padding(6)
		};
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));

		_indexFilter.Dock = DockStyle.Fill;
		_indexFilter.PlaceholderText = "Filter index keywords...";
		// Every keystroke rebuilds the keyword list, which reselects the first match and so
		// refreshes the topic list.
		_indexFilter.TextChanged += (_, _) => PopulateIndex(_indexFilter.Text);

		_indexKeywords.Dock = DockStyle.Fill;
		_indexKeywords.IntegralHeight = false;
		_indexKeywords.SelectedIndexChanged += (_, _) => PopulateIndexTopics();
		_indexKeywords.DoubleClick += (_, _) => OpenSelectedIndexTopic();

		_indexTopics.Dock = DockStyle.Fill;
		_indexTopics.IntegralHeight = false;
		// Topics are added as HelpTopic objects, shown by title and read back by
		// OpenSelectedIndexTopic.
		_indexTopics.DisplayMember = nameof(HelpTopic.Title);
		_indexTopics.DoubleClick += (_, _) => OpenSelectedIndexTopic();

		layout.Controls.Add(_indexFilter, 0, 0);
		layout.Controls.Add(_indexKeywords, 0, 1);
		layout.Controls.Add(_indexTopics, 0, 2);
		page.Controls.Add(layout);
		return page;
	}

	private TabPage BuildSearchTab()
	{
		var page = new TabPage("Search");
		var panel = new Panel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(6) };

		_searchButton.Text = "Search";
		// The button is added after the text box, so it docks to the right first and the text box
		// fills what remains.
		_searchButton.Dock = DockStyle.Right;
		_searchButton.Width = 84;
		_searchButton.Click += (_, _) => ExecuteSearch(_searchText.Text);

		_searchText.Dock = DockStyle.Fill;
		_searchText.PlaceholderText = "Enter words or an exact phrase...";
		_searchText.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				ExecuteSearch(_searchText.Text);
			}
		};

		panel.Controls.Add(_searchText);
		panel.Controls.Add(_searchButton);

		_searchResults.Dock = DockStyle.Fill;
		_searchResults.View = View.Details;
		_searchResults.FullRowSelect = true;
		_searchResults.HideSelection = false;
		_searchResults.MultiSelect = false;
		_searchResults.Columns.Add("Topic", 205);
		_searchResults.Columns.Add("Chapter", 115);
		_searchResults.SelectedIndexChanged += (_, _) => UpdateSearchPreview();
		_searchResults.DoubleClick += (_, _) => OpenSelectedSearchResult();
		_searchResults.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				OpenSelectedSearchResult();
			}
		};

		_searchPreview.Dock = DockStyle.Fill;
		_searchPreview.Multiline = true;
		_searchPreview.ReadOnly = true;
		_searchPreview.ScrollBars = ScrollBars.Vertical;
		_searchPreview.BackColor = SystemColors.Window;
		_searchPreview.BorderStyle = BorderStyle.FixedSingle;

		// Like the main split, it gets a size large enough for its 150 and 90 minimums and its 320
		// distance before docking resizes it.
		var split = new SplitContainer
		{
			Dock = DockStyle.Fill,
			Size = new Size(320, 500),
			Orientation = Orientation.Horizontal,
			Panel1MinSize = 150,
			Panel2MinSize = 90,
			SplitterDistance = 320
		};
		split.Panel1.Controls.Add(_searchResults);
		split.Panel2.Controls.Add(_searchPreview);

		page.Controls.Add(split);
		// Added last so the search bar docks to the top before the results split fills the rest.
		page.Controls.Add(panel);
		return page;
	}

	private TabPage BuildFavoritesTab()
	{
		var page = new TabPage("Favorites");
		_favoritesList.Dock = DockStyle.Fill;
		_favoritesList.View = View.Details;
		_favoritesList.FullRowSelect = true;
		_favoritesList.HideSelection = false;
		_favoritesList.MultiSelect = false;
		_favoritesList.Columns.Add("Topic", 235);
		_favoritesList.Columns.Add("Chapter", 130);
		_favoritesList.DoubleClick += (_, _) => OpenSelectedFavorite();
		_favoritesList.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				OpenSelectedFavorite();
			}
			else if (e.KeyCode == Keys.Delete && _favoritesList.SelectedItems.Count == 1)
			{
				// Delete removes the selected favorite by toggling the file name that
				// RefreshFavorites stored in its tag.
				ToggleFavorite(_favoritesList.SelectedItems[0].Tag as string);
			}
		};
		page.Controls.Add(_favoritesList);
		return page;
	}

	private void BuildBrowser()
	{
		_browser.Dock = DockStyle.Fill;
		_browser.AllowWebBrowserDrop = false;
		_browser.ScriptErrorsSuppressed = true;
		_browser.WebBrowserShortcutsEnabled = true;
		_browser.IsWebBrowserContextMenuEnabled = true;
		_browser.Navigating += BrowserOnNavigating;
		// Once the page is loaded, in-page links are intercepted again, and the zoom is reapplied
		// because each new document starts without the body style.
		_browser.DocumentCompleted += (_, _) =>
		{
			_allowBrowserNavigation = false;
			ApplyZoom();
			UpdateUiState();
		};
		_split.Panel2.Controls.Add(_browser);
	}

	private void BuildStatusStrip()
	{
		_versionLabel.Text = _repository.Package.ContentVersion;
		_statusStrip.Items.Add(_statusLabel);
		_statusStrip.Items.Add(_versionLabel);
		Controls.Add(_statusStrip);
	}

	private void PopulateContents()
	{
		_contentsTree.BeginUpdate();
		try
		{
			_contentsTree.Nodes.Clear();
			_tocNodes.Clear();
			foreach (HelpTocNode node in _repository.Toc)
			{
				_contentsTree.Nodes.Add(CreateTreeNode(node));
			}

			if (_contentsTree.Nodes.Count > 0)
			{
				_contentsTree.Nodes[0].Expand();
			}
		}
		finally
		{
			_contentsTree.EndUpdate();
		}
	}

	private TreeNode CreateTreeNode(HelpTocNode node)
	{
		// Each node's tag is its file name, which AfterSelect opens; children are built
		// recursively and registered in _tocNodes as well.
		var item = new TreeNode(node.Title)
		{
			Tag = node.FileName,
			ToolTipText = ToolTipTextFormatter.Wrap(node.Title)
		};
		_tocNodes[node.FileName] = item;
		foreach (HelpTocNode child in node.Children)
		{
			item.Nodes.Add(CreateTreeNode(child));
		}

		return item;
	}

	private void PopulateIndex(string? filter = null)
	{
		// Null and blank filters both list every keyword; otherwise a keyword stays when it
		// contains the trimmed filter, ignoring case under the current culture, so "print" keeps
		// "Printing" and "Blueprint".
		string normalized = filter?.Trim() ?? string.Empty;
		_indexKeywords.BeginUpdate();
		try
		{
			_indexKeywords.Items.Clear();
			foreach (HelpKeywordEntry entry in _repository.Keywords)
			{
				if (normalized.Length == 0 || entry.Keyword.Contains(normalized, StringComparison.CurrentCultureIgnoreCase))
				{
					_indexKeywords.Items.Add(entry);
				}
			}

			_indexKeywords.DisplayMember = nameof(HelpKeywordEntry.Keyword);
		}
		finally
		{
			_indexKeywords.EndUpdate();
		}

		// Selecting the first keyword raises SelectedIndexChanged, which fills the topic list;
		// with no matches nothing is selected, so the topic list is cleared here instead.
		if (_indexKeywords.Items.Count > 0)
		{
			_indexKeywords.SelectedIndex = 0;
		}
		else
		{
			_indexTopics.Items.Clear();
		}
	}

	private void PopulateIndexTopics()
	{
		_indexTopics.Items.Clear();
		if (_indexKeywords.SelectedItem is not HelpKeywordEntry keyword)
		{
			return;
		}

		// Files the repository can't resolve are skipped rather than listed.
		foreach (string topicFile in keyword.TopicFiles)
		{
			HelpTopic? topic = _repository.FindTopic(topicFile);
			if (topic is not null)
			{
				_indexTopics.Items.Add(topic);
			}
		}

		if (_indexTopics.Items.Count > 0)
		{
			_indexTopics.SelectedIndex = 0;
		}
	}

	/// <summary>
	/// Rows follow the order the search engine returns. Each row keeps the whole result in its tag,
	/// so the preview shows its excerpt and opening uses its topic file.
	/// </summary>
	private void ExecuteSearch(string query)
	{
		_searchResults.BeginUpdate();
		try
		{
			_searchResults.Items.Clear();
			IReadOnlyList<HelpSearchResult> results = _searchEngine.Search(query);
			foreach (HelpSearchResult result in results)
			{
				var item = new ListViewItem(result.Topic.Title)
				{
					Tag = result
				};
				item.SubItems.Add(result.Topic.Chapter);
				item.ToolTipText = ToolTipTextFormatter.Wrap(result.Excerpt);
				_searchResults.Items.Add(item);
			}

			// Example: three results for "print" read "3 help topic(s) matched 'print'."; opening
			// a topic later replaces this text through UpdateUiState.
			_statusLabel.Text = results.Count == 0
				? $"No help topics matched '{query}'."
				: $"{results.Count} help topic(s) matched '{query}'.";
		}
		finally
		{
			_searchResults.EndUpdate();
		}
	}

	private void RefreshFavorites()
	{
		_favoritesList.BeginUpdate();
		try
		{
			_favoritesList.Items.Clear();
			// Stored favorites whose file no longer resolves to a topic are skipped here, not
			// removed from the store.
			foreach (string file in _favorites.Files)
			{
				HelpTopic? topic = _repository.FindTopic(file);
				if (topic is null)
				{
					continue;
				}

				var item = new ListViewItem(topic.Title) { Tag = topic.FileName };
				item.SubItems.Add(topic.Chapter);
				_favoritesList.Items.Add(item);
			}
		}
		finally
		{
			_favoritesList.EndUpdate();
		}
	}

	/// <summary>
	/// An unknown file shows a warning and changes nothing; the file already shown only brings the
	/// form forward, with no reload or history entry. Otherwise the previous file goes onto the
	/// back stack when addToHistory is set and the forward stack is dropped.
	/// </summary>
	private void OpenTopic(string fileName, bool addToHistory)
	{
		HelpTopic? topic = _repository.FindTopic(fileName);
		if (topic is null)
		{
			MessageBox.Show(this,
				$"The help topic '{fileName}' is not registered.",
				"CalteMex Help",
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning);
			return;
		}

		if (string.Equals(_currentFile, topic.FileName, StringComparison.OrdinalIgnoreCase))
		{
			Activate();
			return;
		}

		// The first topic has no predecessor, so nothing is pushed for it.
		if (addToHistory && !string.IsNullOrWhiteSpace(_currentFile))
		{
			_backHistory.Push(_currentFile);
			_forwardHistory.Clear();
		}

		_currentFile = topic.FileName;
		// Set before Navigate because Navigating is raised for this load too, and without the flag
		// the handler would cancel it and reroute it back here.
		_allowBrowserNavigation = true;
		_browser.Navigate(_repository.GetTopicPath(topic.FileName));
		SelectContentsNode(topic.FileName);
		UpdateUiState();
	}

	/// <summary>
	/// Decides each navigation the page itself starts: file links stay in the viewer, about: pages
	/// load, and any other scheme is cancelled and handed to the system's default handler.
	/// </summary>
	private void BrowserOnNavigating(object? sender, WebBrowserNavigatingEventArgs e)
	{
		if (_allowBrowserNavigation)
		{
			return;
		}

		Uri? url = e.Url;
		if (url is null)
		{
			return;
		}

		// File links to registered topics are cancelled and rerouted through OpenTopic so history,
		// the contents tree and the title stay in step; a link to a section of another topic then
		// goes on to that section. Links to a section of the current topic and file links that
		// aren't registered load in place and leave no history entry.
		if (url.IsFile)
		{
			string fileName = Path.GetFileName(url.LocalPath);
			if (url.Fragment.Length > 0 && string.Equals(fileName, _currentFile, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			if (_repository.FindTopic(fileName) is not null)
			{
				e.Cancel = true;
				OpenTopic(fileName);
				if (url.Fragment.Length > 0)
				{
					// OpenTopic has just started loading the plain topic with interception off, so
					// this second Navigate also passes the handler and replaces that load with the
					// same file plus the fragment; a link to b.htm#setup from a.htm records a.htm
					// in history and ends at b.htm#setup.
					_browser.Navigate(new Uri(new Uri(_repository.GetTopicPath(fileName)).AbsoluteUri + url.Fragment));
				}
			}

			return;
		}

		if (url.Scheme.Equals("about", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		e.Cancel = true;
		try
		{
			// Shell execute gives the URL, such as an http or mailto link, to whatever the system
			// registers for its scheme; a failure is shown as a warning.
			Process.Start(new ProcessStartInfo { FileName = url.AbsoluteUri, UseShellExecute = true });
		}
		catch (Exception error)
		{
			MessageBox.Show(this, error.Message, "Open link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void SelectContentsNode(string fileName)
	{
		if (!_tocNodes.TryGetValue(fileName, out TreeNode? node))
		{
			return;
		}

		// The flag is cleared in finally so an exception during selection can't leave the tree's
		// AfterSelect handler switched off.
		_suppressTreeNavigation = true;
		try
		{
			node.EnsureVisible();
			_contentsTree.SelectedNode = node;
		}
		finally
		{
			_suppressTreeNavigation = false;
		}
	}

	private void GoBack()
	{
		if (_backHistory.Count == 0 || _currentFile is null)
		{
			return;
		}

		// The current file moves to the forward stack before the back target is reopened without
		// adding history, so GoForward can return to it.
		_forwardHistory.Push(_currentFile);
		string target = _backHistory.Pop();
		OpenTopic(target, addToHistory: false);
	}

	private void GoForward()
	{
		if (_forwardHistory.Count == 0 || _currentFile is null)
		{
			return;
		}

		_backHistory.Push(_currentFile);
		string target = _forwardHistory.Pop();
		OpenTopic(target, addToHistory: false);
	}

	private void ToggleFavorite(string? fileName = null)
	{
		// Without an argument the current topic is toggled; the favorites Delete key passes a
		// listed file instead. The list and the star glyph are refreshed afterwards.
		string? target = fileName ?? _currentFile;
		if (string.IsNullOrWhiteSpace(target))
		{
			return;
		}

		_favorites.Toggle(target);
		RefreshFavorites();
		UpdateUiState();
	}

	private void OpenSelectedIndexTopic()
	{
		if (_indexTopics.SelectedItem is HelpTopic topic)
		{
			OpenTopic(topic.FileName);
			return;
		}

		// With no topic selected, the keyword's first listed file is opened, and OpenTopic shows
		// its warning if that file isn't registered.
		if (_indexKeywords.SelectedItem is HelpKeywordEntry keyword && keyword.TopicFiles.Count > 0)
		{
			OpenTopic(keyword.TopicFiles[0]);
		}
	}

	private void UpdateSearchPreview()
	{
		_searchPreview.Text = _searchResults.SelectedItems.Count == 1 &&
			_searchResults.SelectedItems[0].Tag is HelpSearchResult result
			? result.Excerpt
			: string.Empty;
	}

	private void OpenSelectedSearchResult()
	{
		if (_searchResults.SelectedItems.Count == 1 &&
			_searchResults.SelectedItems[0].Tag is HelpSearchResult result)
		{
			OpenTopic(result.Topic.FileName);
		}
	}

	private void OpenSelectedFavorite()
	{
		if (_favoritesList.SelectedItems.Count == 1 &&
			_favoritesList.SelectedItems[0].Tag is string file)
		{
			OpenTopic(file);
		}
	}

	private void SetZoom(int percent)
	{
		// Menu and toolbar offer 90 to 150; any other value is clamped to 75 to 200, so 250
		// becomes 200 and 50 becomes 75.
		_zoomPercent = Math.Clamp(percent, 75, 200);
		_textSizeButton.Text = $"Text {_zoomPercent}%";
		ApplyZoom();
	}

	private void ApplyZoom()
	{
		try
		{
			HtmlElement? body = _browser.Document?.Body;
			if (body is not null)
			{
				// Replaces the body's inline style with a CSS zoom; with no document loaded yet,
				// DocumentCompleted applies it later. Exceptions from the document are swallowed,
				// so the zoom simply isn't applied then.
				body.Style = $"zoom: {_zoomPercent}%;";
			}
		}
		catch
		{
		}
	}

	private void PrintPreview()
	{
		try
		{
			_browser.ShowPrintPreviewDialog();
		}
		catch (Exception error)
		{
			MessageBox.Show(this, error.Message, "Print preview", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void OpenInExternalBrowser()
	{
		if (_currentFile is null)
		{
			return;
		}

		try
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = _repository.GetTopicPath(_currentFile),
				UseShellExecute = true
			});
		}
		catch (Exception error)
		{
			MessageBox.Show(this, error.Message, "Open topic", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void UpdateUiState()
	{
		_backButton.Enabled = _backHistory.Count > 0;
		_forwardButton.Enabled = _forwardHistory.Count > 0;
		// The filled or hollow star shows whether the current topic is a favorite.
		bool favorite = _currentFile is not null && _favorites.Contains(_currentFile);
		_favoriteButton.Text = favorite ? "★ Favorite" : "☆ Favorite";

		// Title and status change only when the current file resolves to a topic, so before the
		// first topic the window keeps the package title.
		HelpTopic? topic = _repository.FindTopic(_currentFile);
		if (topic is not null)
		{
			Text = $"{topic.Title} — {_repository.Package.HelpTitle}";
			_statusLabel.Text = $"{topic.Title} | Context {topic.ContextId} | {topic.Chapter}";
		}
	}

	/// <summary>
	/// KeyPreview lets the form see these keys before the focused control. F1 goes to the home
	/// topic, Ctrl+F focuses and selects the toolbar search box, and the browser back and forward
	/// keys or Alt with the arrows walk the history.
	/// </summary>
	private void OnViewerKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.F1)
		{
			e.SuppressKeyPress = true;
			OpenHome();
		}
		else if (e.Control && e.KeyCode == Keys.F)
		{
			e.SuppressKeyPress = true;
			_quickSearch.Focus();
			_quickSearch.SelectAll();
		}
		else if (e.KeyCode == Keys.BrowserBack || (e.Alt && e.KeyCode == Keys.Left))
		{
			e.SuppressKeyPress = true;
			GoBack();
		}
		else if (e.KeyCode == Keys.BrowserForward || (e.Alt && e.KeyCode == Keys.Right))
		{
			e.SuppressKeyPress = true;
			GoForward();
		}
	}
}

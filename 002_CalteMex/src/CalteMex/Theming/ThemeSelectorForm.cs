/*
 * A modal WinForms dialog shows built-in and custom themes as clickable preview cards and writes
 * the chosen theme into the shared AppSettings. A checkbox filters the cards by whether each theme
 * uses rounded corners. The constructor normalizes the appearance settings, builds the header,
 * gallery and button bar, and sets the rounded filter to match the current theme. It then calls
 * ApplyFilter, which rebuilds the cards and picks a selection. Card clicks go through SelectTheme,
 * and Finish saves the settings, applies the appearance and marks the matching card as in use.
 * When requireSelection is set, the dialog hides Cancel and the control box and blocks user
 * closing until Finish has run.
 */
using System.Drawing.Drawing2D;
using App.Dialogs;
using FreePreview;

namespace CalteMex.Theming
{
    public sealed class ThemeSelectorForm : Form
    {
        /// <summary>
        /// Finish and the designer change this settings object in place, so the caller sees every
        /// committed choice.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly FlowLayoutPanel _themeGallery = new FlowLayoutPanel();
        /// <summary>
        /// Keys use ThemeSelectionItem.Key, either "builtin:&lt;theme&gt;" or "custom:&lt;id&gt;",
        /// compared case-insensitively like the lookups in SelectTheme and Finish.
        /// </summary>
        private readonly Dictionary<string, ThemeCard> _themeCards = new(StringComparer.OrdinalIgnoreCase);
        private readonly Button _applyButton = new Button();
        private readonly Button _useButton = new Button();
        private readonly CheckBox _roundedThemesCheckBox = new CheckBox();
        /// <summary>
        /// The highlighted item, which is not saved yet; while it is null, Apply and Use this theme
        /// are disabled.
        /// </summary>
        private ThemeSelectionItem? _selectedTheme;
        /// <summary>
        /// Set while the gallery or checkbox is changed in code, so the CheckedChanged handler and
        /// ResizeThemeCards do nothing during a rebuild.
        /// </summary>
        private bool _updatingGallery;
        private readonly bool _requireSelection;
        /// <summary>
        /// Only Finish sets this; OnFormClosing reads it to decide whether a required selection has
        /// been made.
        /// </summary>
        private bool _selectionCommitted;

        public ThemeSelectorForm(AppSettings settings, bool requireSelection = false)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _requireSelection = requireSelection;
            // Appearance may arrive null, and SyncRoundedThemeFilter and BuildVisibleItems read it
            // directly, so it is created and normalized before any UI is built.
            _settings.Appearance ??= new ApplicationAppearanceSettings();
            _settings.Appearance.Normalize();

            CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.ChoosingAThemeFromThePreviewGallery);
            InitializeComponents();
            // The filter is synced before the first ApplyFilter, so the first list shows the
            // current theme's corner style. The guard keeps CheckedChanged from rebuilding a
            // second time.
            SyncRoundedThemeFilter();
            // A null key makes ApplyFilter fall back to CurrentSelectionKey, so the theme in use
            // is preselected whenever it passes the filter.
            ApplyFilter(null);
        }

        private void InitializeComponents()
        {
            Text = "Choose a CalteMex theme";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1080, 740);
            MinimumSize = new Size(780, 590);
            ShowIcon = false;
            KeyPreview = true;
            // In required mode the title-bar close button is removed along with Cancel.
            if (_requireSelection) ControlBox = false;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(18),
                Margin = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Header row is fixed at 78 px, the gallery takes all remaining height, and the button
            // bar is fixed at 58 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));

            root.Controls.Add(CreateHeader(), 0, 0);
            root.Controls.Add(CreateGalleryPanel(), 0, 1);
            root.Controls.Add(CreateButtonsBar(), 0, 2);

            Controls.Add(root);
            // Enter commits and closes through Finish(true), the same as clicking Use this theme.
            AcceptButton = _useButton;
            // Searches every descendant for a button whose DialogResult is Cancel. In required
            // mode that button is never added, so the result is null and Escape does not close the
            // dialog.
            CancelButton = root.Controls.OfType<Control>()
                .SelectMany(ThemeButtons)
                .OfType<Button>()
                .FirstOrDefault(button => button.DialogResult == DialogResult.Cancel);
        }

        private Control CreateHeader()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label title = new Label
            {
                Text = "Choose the look that feels right for you",
                Dock = DockStyle.Fill,
                Font = new Font(Font.FontFamily, 17F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Label help = new Label
            {
                Text = _requireSelection
                    ? "Welcome to CalteMex. Choose a theme, then click Use this theme to continue."
                    : "Click any preview to select it. Double-click a preview to use it immediately.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                Padding = new Padding(0, 2, 8, 0)
            };

            FlowLayoutPanel filterPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(8, 0, 0, 0)
            };
            Label filterLabel = new Label { Text = "Theme style:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 5, 8, 0) };
            _roundedThemesCheckBox.Text = "Rounded corners";
            _roundedThemesCheckBox.AutoSize = true;
            _roundedThemesCheckBox.Margin = new Padding(0, 4, 0, 0);
            _roundedThemesCheckBox.AccessibleName = "Show rounded corner themes";
            // Rebuilds with the same key selected; if that theme is hidden by the new filter,
            // ApplyFilter falls back to a theme with the same name family.
            _roundedThemesCheckBox.CheckedChanged += (_, _) =>
            {
                if (_updatingGallery) return;
                ApplyFilter(_selectedTheme?.Key);
            };
            ToolTip filterTip = new ToolTip();
            filterTip.SetToolTip(_roundedThemesCheckBox, CalteMex.UI.ToolTipTextFormatter.Wrap("Unchecked: show normal-corner themes. Checked: show rounded-corner themes.", 72));
            // The tooltip is not owned by any container, so it is disposed together with the
            // checkbox.
            _roundedThemesCheckBox.Disposed += (_, _) => filterTip.Dispose();
            filterPanel.Controls.Add(filterLabel);
            filterPanel.Controls.Add(_roundedThemesCheckBox);

            panel.Controls.Add(title, 0, 0);
            panel.SetColumnSpan(title, 2);
            panel.Controls.Add(help, 0, 1);
            panel.Controls.Add(filterPanel, 1, 1);
            return panel;
        }
        private void SyncRoundedThemeFilter()
        {
            _updatingGallery = true;
            // Sets the checkbox in code under the guard so its CheckedChanged handler does not
            // start a rebuild.
            try { _roundedThemesCheckBox.Checked = CurrentThemeUsesRoundedCorners(); }
            finally { _updatingGallery = false; }
        }

        /// <summary>
        /// Any exception during the lookup counts as "not rounded", so the dialog opens on the
        /// normal-corner list.
        /// </summary>
        private bool CurrentThemeUsesRoundedCorners()
        {
            try
            {
                if (_settings.Appearance.Theme == CalteMexTheme.Custom)
                    return _settings.Appearance.CustomThemes.FirstOrDefault(IsSelectedCustomTheme)?.UseRoundedCorners == true;
                return ThemeProfile.CreateBuiltIn(_settings.Appearance.Theme).UseRoundedCorners;
            }
            catch { return false; }
        }

        private Control CreateGalleryPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 8), Margin = Padding.Empty };
            _themeGallery.Dock = DockStyle.Fill;
            _themeGallery.AutoScroll = true;
            _themeGallery.WrapContents = true;
            _themeGallery.FlowDirection = FlowDirection.LeftToRight;
            _themeGallery.Padding = new Padding(2);
            _themeGallery.Margin = Padding.Empty;
            // Card widths are recomputed on every gallery resize.
            _themeGallery.SizeChanged += (_, _) => ResizeThemeCards();
            panel.Controls.Add(_themeGallery);
            return panel;
        }

        private Control CreateButtonsBar()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 9, 0, 0)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Button themeDesignerButton = new Button
            {
                Text = "Create or edit themes...",
                AutoSize = true,
                MinimumSize = new Size(190, 34),
                Height = 34,
                Anchor = AnchorStyles.Left
            };
            themeDesignerButton.Click += (_, _) => OpenThemeDesigner();

            FlowLayoutPanel rightButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty
            };

            Button helpButton = new Button
            {
                Text = "?",
                Width = 38,
                Height = 34,
                AccessibleName = "Theme selection help"
            };
            helpButton.Click += (_, _) => CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.ChoosingAThemeFromThePreviewGallery);
            ToolTip helpTip = new ToolTip();
            helpTip.SetToolTip(helpButton, CalteMex.UI.ToolTipTextFormatter.Wrap("Help for choosing a theme", 72));
            helpButton.Disposed += (_, _) => helpTip.Dispose();

            _applyButton.Text = "Apply";
            _applyButton.Width = 100;
            _applyButton.Height = 34;
            _applyButton.Click += (_, _) => Finish(false);

            _useButton.Text = "Use this theme";
            _useButton.Width = 132;
            _useButton.Height = 34;
            _useButton.Click += (_, _) => Finish(true);

            // Hidden and also left out of the bar in required mode, so it cannot be reached by
            // mouse or by Escape.
            Button cancelButton = new Button { Text = "Cancel", Width = 100, Height = 34, DialogResult = DialogResult.Cancel, Visible = !_requireSelection };
            rightButtons.Controls.Add(helpButton);
            rightButtons.Controls.Add(_applyButton);
            rightButtons.Controls.Add(_useButton);
            if (!_requireSelection)
                rightButtons.Controls.Add(cancelButton);

            panel.Controls.Add(themeDesignerButton, 0, 0);
            panel.Controls.Add(rightButtons, 1, 0);
            return panel;
        }

        private void ApplyFilter(string? preferredKey)
        {
            _updatingGallery = true;
            try
            {
                ThemeCatalog.ClearCache();
                // Read before the selection is replaced. For example, "Ocean Rounded" gives
                // "Ocean", so toggling the filter can land on the matching "Ocean" theme.
                string preferredFamilyName = ThemeNameFamily(_selectedTheme?.Profile.Name);
                IReadOnlyList<ThemeSelectionItem> items = BuildVisibleItems();
                // An explicit key wins; otherwise the key of the theme saved in settings is used.
                string previouslySelectedKey = preferredKey ?? CurrentSelectionKey();
                // Copied to an array first, because disposing a child removes it from the
                // collection being enumerated.
                foreach (Control child in _themeGallery.Controls.Cast<Control>().ToArray())
                {
                    child.Dispose();
                }

                _themeGallery.Controls.Clear();
                _themeCards.Clear();
                foreach (ThemeSelectionItem item in items)
                {
                    ThemeCard card = new ThemeCard(
                        item,
                        item.IsCurrent(_settings.Appearance));
                    // Each handler captures its own item, because the foreach variable is fresh
                    // per iteration.
                    card.ThemeClicked += (_, _) => SelectTheme(item);
                    // Double-click selects the item, then commits it and closes the dialog.
                    card.ThemeDoubleClicked += (_, _) =>
                    {
                        SelectTheme(item);
                        Finish(true);
                    };
                    // If two items share a key, the later card replaces the earlier one in the
                    // dictionary, but both stay in the gallery.
                    _themeCards[item.Key] = card;
                    _themeGallery.Controls.Add(card);
                }

                // Three fallbacks are tried in order: an exact key match, then the first item
                // whose name family matches under culture-insensitive case, then the first item.
                // An empty list yields null, which disables both commit buttons.
                ThemeSelectionItem? preferredItem =
                    items.FirstOrDefault(item => string.Equals(item.Key, previouslySelectedKey, StringComparison.OrdinalIgnoreCase)) ??
                    (!string.IsNullOrWhiteSpace(preferredFamilyName)
                        ? items.FirstOrDefault(item => string.Equals(
                            ThemeNameFamily(item.Profile.Name),
                            preferredFamilyName,
                            StringComparison.CurrentCultureIgnoreCase))
                        : null) ??
                    items.FirstOrDefault();

                SelectTheme(preferredItem, true);
            }
            finally
            {
                _updatingGallery = false;
                ResizeThemeCards();
            }
        }

        private List<ThemeSelectionItem> BuildVisibleItems()
        {
            // The checkbox works as a switch, not an "include" option: checked shows only rounded
            // themes and unchecked shows only normal-corner ones.
            bool roundedOnly = _roundedThemesCheckBox.Checked;
            List<ThemeSelectionItem> items = new List<ThemeSelectionItem>();
            foreach (CalteMexThemeDefinition builtIn in CalteMexThemeCatalog.BuiltIn)
            {
                ThemeProfile profile = ThemeProfile.CreateBuiltIn(builtIn.Id);
                if (profile.UseRoundedCorners != roundedOnly) continue;
                items.Add(new ThemeSelectionItem(
                    builtIn.Id,
                    string.Empty,
                    profile,
                    "Built-in theme"));
            }

            // Custom themes follow the built-ins and are sorted by name, ignoring case under the
            // current culture.
            foreach (ThemeProfile custom in _settings.Appearance.CustomThemes
                .OrderBy(theme => theme.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (custom.UseRoundedCorners != roundedOnly) continue;
                items.Add(new ThemeSelectionItem(
                    CalteMexTheme.Custom,
                    custom.Id,
                    custom.Clone(createNewIdentity: false),
                    "My custom theme"));
            }

            return items;
        }

        /// <summary>
        /// Records the item, enables the commit buttons only when it is non-null, and highlights
        /// only its card. An item that is null or not in the gallery leaves no card highlighted.
        /// </summary>
        private void SelectTheme(ThemeSelectionItem? item, bool scrollCardIntoView = false)
        {
            _selectedTheme = item;
            _applyButton.Enabled = item != null;
            _useButton.Enabled = item != null;

            foreach (KeyValuePair<string, ThemeCard> pair in _themeCards)
            {
                pair.Value.SetSelected(item != null &&
                    string.Equals(pair.Key, item.Key, StringComparison.OrdinalIgnoreCase));
            }

            if (scrollCardIntoView && item != null && _themeCards.TryGetValue(item.Key, out ThemeCard? card))
            {
                _themeGallery.ScrollControlIntoView(card);
            }
        }

        private void ResizeThemeCards()
        {
            // Skips the work during a rebuild, with no cards, or before layout has given the
            // gallery a width.
            if (_updatingGallery || _themeCards.Count == 0 || _themeGallery.ClientSize.Width <= 0) return;

            // Example: a 1044 px client width, 4 px of padding and a 17 px scroll bar leave
            // 1044-4-17-4 = 1019 px. That gives 1019/320 = 3 columns and a card width of 339-14 =
            // 325 px.
            int availableWidth = _themeGallery.ClientSize.Width
                - _themeGallery.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth
                - 4;
            if (availableWidth <= 0) return;

            int desiredCardWidth = 320;
            // Between one and four columns. The 270 px floor can be wider than the space: 200 px
            // available gives one column of 186 px, which is raised to 270.
            int columns = Math.Clamp(availableWidth / desiredCardWidth, 1, 4);
            int cardWidth = Math.Max(270, (availableWidth / columns) - 14);

            foreach (ThemeCard card in _themeCards.Values)
                card.Width = cardWidth;
        }

        /// <summary>
        /// Commits the current selection. closeDialog is false for Apply, which keeps the dialog
        /// open, and true for Use this theme and double-click.
        /// </summary>
        private void Finish(bool closeDialog)
        {
            ThemeSelectionItem? selected = _selectedTheme;
            if (selected == null) return;

            _settings.Appearance.Theme = selected.Theme;
            // The custom id is only written for custom themes, so choosing a built-in theme keeps
            // the previous custom id in settings.
            if (selected.Theme == CalteMexTheme.Custom)
                _settings.Appearance.SelectedCustomThemeId = selected.CustomThemeId;
            // Records that a theme choice has been made; the dialog itself never clears this flag.
            _settings.Appearance.InitialThemeSelectionCompleted = true;
            _settings.Appearance.Normalize();
            // Settings are normalized and saved before the appearance is applied to the running
            // application.
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            ApplicationThemeManager.SelectAppearance(_settings.Appearance);
            // Set before Close so that OnFormClosing lets a required-mode dialog shut.
            _selectionCommitted = true;

            // Moves the "IN USE" tag to the committed card and clears it from all others.
            foreach (KeyValuePair<string, ThemeCard> pair in _themeCards)
            {
                bool isCurrent = string.Equals(pair.Key, selected.Key, StringComparison.OrdinalIgnoreCase);
                pair.Value.SetCurrent(isCurrent);
            }

            if (closeDialog)
            {
                // Setting DialogResult before Close lets the caller of ShowDialog see OK.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are blocked; other close reasons are passed to the base
            // class.
            if (_requireSelection && !_selectionCommitted && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Select a theme and click Use this theme to continue.", "Choose a CalteMex theme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            base.OnFormClosing(e);
        }

        private void OpenThemeDesigner()
        {
            // The key is captured before the designer runs, since the designer may change the
            // selection or the theme list.
            string? selectedKey = _selectedTheme?.Key ?? CurrentSelectionKey();
            using (ThemeDesignerForm designer = new ThemeDesignerForm(_settings))
            {
                designer.ShowDialog(this);
                // Themes may have been added, removed or edited, so the settings are normalized
                // and the gallery is rebuilt. A missing key falls back as described in
                // ApplyFilter.
                _settings.Appearance.Normalize();
                ApplyFilter(selectedKey);
            }
        }

        /// <summary>
        /// Strips a trailing " Rounded" suffix, ignoring case: "  Ocean Rounded " becomes "Ocean
        /// Rounded" and then "Ocean". A null or blank name gives an empty string, which turns off
        /// the family fallback.
        /// </summary>
        private static string ThemeNameFamily(string? themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName)) return string.Empty;
            string trimmed = themeName.Trim();
            const string roundedSuffix = " Rounded";
            return trimmed.EndsWith(roundedSuffix, StringComparison.CurrentCultureIgnoreCase)
                ? trimmed[..^roundedSuffix.Length].TrimEnd()
                : trimmed;
        }

        /// <summary>
        /// Produces the same key format as ThemeSelectionItem.Key, so it can match a card.
        /// </summary>
        private string CurrentSelectionKey()
        {
            return _settings.Appearance.Theme == CalteMexTheme.Custom
                ? "custom:" + _settings.Appearance.SelectedCustomThemeId
                : "builtin:" + _settings.Appearance.Theme;
        }

        /// <summary>
        /// A card that draws its own outline around a theme preview, a tag line and a description.
        /// It raises click and double-click events from any point inside the card.
        /// </summary>
        private sealed class ThemeCard : Panel
        {
            private readonly ThemeSelectionItem _item;
            private readonly ThemePalette _palette;
            private readonly ThemePreviewControl _preview = new ThemePreviewControl();
            private readonly Label _kindLabel = new Label();
            private readonly Label _descriptionLabel = new Label();
            private bool _selected;
            private bool _current;
            private bool _hovered;

            public event EventHandler? ThemeClicked;
            public event EventHandler? ThemeDoubleClicked;

            public ThemeCard(ThemeSelectionItem item, bool current)
            {
                _item = item;
                _current = current;
                _palette = ThemePalette.FromProfile(item.Profile);
                DoubleBuffered = true;
                Tag = "CalteMex.Theme.Skip";
                Cursor = Cursors.Hand;
                Height = 252;
                Width = 320;
                Margin = new Padding(7);
                Padding = new Padding(7);
                // The panel background uses the application color, so the area outside the painted
                // outline blends with the theme.
                BackColor = _palette.ApplicationBackground;

                TableLayoutPanel panel = new TableLayoutPanel();
                panel.Dock = DockStyle.Fill;
                panel.ColumnCount = 1;
                panel.RowCount = 3;
                panel.Margin = Padding.Empty;
                panel.Padding = new Padding(2);
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

                _preview.Dock = DockStyle.Fill;
                _preview.Margin = new Padding(0, 0, 0, 4);
                _preview.MinimumSize = new Size(200, 145);
                _preview.Profile = item.Profile.Clone(createNewIdentity: false);
                _preview.ShowThemeName = true;
                _preview.Cursor = Cursors.Hand;

                _kindLabel.Dock = DockStyle.Fill;
                _kindLabel.ForeColor = _palette.AccentBright;
                // Bold text half a point smaller than the message-box font, but never below 8 pt.
                _kindLabel.Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, Math.Max(8F, SystemFonts.MessageBoxFont.Size - 0.5F), FontStyle.Bold);
                _kindLabel.TextAlign = ContentAlignment.MiddleLeft;
                _kindLabel.AutoEllipsis = true;
                _kindLabel.Cursor = Cursors.Hand;

                _descriptionLabel.Dock = DockStyle.Fill;
                _descriptionLabel.Text = item.Profile.Description;
                _descriptionLabel.ForeColor = _palette.SecondaryText;
                _descriptionLabel.TextAlign = ContentAlignment.TopLeft;
                _descriptionLabel.AutoEllipsis = true;
                _descriptionLabel.Cursor = Cursors.Hand;

                panel.Controls.Add(_preview, 0, 0);
                panel.Controls.Add(_kindLabel, 0, 1);
                panel.Controls.Add(_descriptionLabel, 0, 2);
                Controls.Add(panel);

                // Must run after the child controls are added, because the wiring only reaches
                // controls that already exist.
                WireHoverEvents(this);
                UpdateLabelText();
            }

            public void SetSelected(bool selected)
            {
                // Returns early when the state is unchanged, which avoids needless label updates
                // and repaints.
                if (_selected == selected) return;
                _selected = selected;
                UpdateLabelText();
                Invalidate();
            }

            public void SetCurrent(bool current)
            {
                if (_current == current) return;
                _current = current;
                UpdateLabelText();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Inset by 2 px so a 3 px border is not clipped. The corner radius is 12 for
                // rounded themes and 5 otherwise.
                using (GraphicsPath outline = CreateRoundedPath(Rectangle.Inflate(ClientRectangle, -2, -2), _item.Profile.UseRoundedCorners ? 12 : 5))
                using (SolidBrush cardBrush = new SolidBrush(_selected ? MixColor(_palette.Surface, _palette.Accent, .13D) : _palette.Surface))
                {
                    e.Graphics.FillPath(cardBrush, outline);
                    // Selected cards get a 3 px bright border, hovered cards 2 px, and all others
                    // a 1 px subtle border.
                    Color pen = _selected || _hovered ? _palette.AccentBright : _palette.SubtleBorder;
                    float penWidth = _selected ? 3F : _hovered ? 2F : 1F;
                    using (Pen border = new Pen(pen, penWidth))
                    {
                        e.Graphics.DrawPath(border, outline);
                        // Base painting runs after the outline, so any Paint handlers draw on top
                        // of it.
                        base.OnPaint(e);
                    }
                }
            }

            private void WireHoverEvents(Control source)
            {
                source.Click += (_, _) => ThemeClicked?.Invoke(this, EventArgs.Empty);
                source.DoubleClick += (_, _) => ThemeDoubleClicked?.Invoke(this, EventArgs.Empty);
                // MouseEnter fires for every child as well, so the flag keeps the card from being
                // repainted repeatedly.
                source.MouseEnter += (_, _) => { if (_hovered) return; _hovered = true; Invalidate(); };
                source.MouseLeave += (_, _) =>
                {
                    // Moving from the card onto one of its children also raises MouseLeave, so
                    // hover is cleared only when the cursor has really left the card.
                    Point pointInCard = PointToClient(Cursor.Position);
                    if (ClientRectangle.Contains(pointInCard)) return;
                    _hovered = false;
                    Invalidate();
                };
                foreach (Control child in source.Controls)
                    WireHoverEvents(child);
            }

            private void UpdateLabelText()
            {
                // Builds text such as "SELECTED  •  IN USE  •  BUILT-IN THEME", always ending with
                // the item's kind.
                List<string> tags = new List<string>();
                if (_selected) tags.Add("SELECTED");
                if (_current) tags.Add("IN USE");
                tags.Add(_item.KindText.ToUpperInvariant());
                _kindLabel.Text = string.Join("  •  ", tags);
            }

            private static GraphicsPath CreateRoundedPath(Rectangle rectangle, int radius)
            {
                // An empty rectangle or a radius of 1 or less gives a plain rectangle.
                if (rectangle.Width <= 0 || rectangle.Height <= 0 || radius <= 1)
                {
                    GraphicsPath rectanglePath = new GraphicsPath();
                    rectanglePath.AddRectangle(rectangle);
                    return rectanglePath;
                }
                // The diameter is capped at the shorter side and is at least 2. A radius of 12 on
                // a 316×248 rectangle gives 24.
                int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)));
                GraphicsPath path = new GraphicsPath();
                // The four corner arcs run clockwise from top-left, and CloseFigure joins them
                // with straight edges.
                path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180F, 90F);
                path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270F, 90F);
                path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0F, 90F);
                path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90F, 90F);
                path.CloseFigure();
                return path;
            }

            private static Color MixColor(Color first, Color second, double amount)
            {
                // Linear blend per channel, including alpha. With amount .13, channels 40 and 200
                // give 40×.87 + 200×.13 = 60.8, which rounds to 61.
                amount = Math.Clamp(amount, 0D, 1D);
                double inverse = 1D - amount;
                return Color.FromArgb(
                    (int)Math.Round(first.A * inverse + second.A * amount),
                    (int)Math.Round(first.R * inverse + second.R * amount),
                    (int)Math.Round(first.G * inverse + second.G * amount),
                    (int)Math.Round(first.B * inverse + second.B * amount));
            }
        }
        /// <summary>
        /// Matches the profile id against the saved custom id, ignoring case.
        /// </summary>
        private bool IsSelectedCustomTheme(ThemeProfile theme)
        {
            return string.Equals(theme.Id, _settings.Appearance.SelectedCustomThemeId, StringComparison.OrdinalIgnoreCase);
        }

        private sealed record ThemeSelectionItem(CalteMexTheme Theme, string CustomThemeId, ThemeProfile Profile, string KindText)
        {
            /// <summary>
            /// The same format as CurrentSelectionKey, so saved settings and cards can be matched.
            /// </summary>
            public string Key => Theme == CalteMexTheme.Custom ? "custom:" + CustomThemeId : "builtin:" + Theme;
            public bool IsCurrent(ApplicationAppearanceSettings appearance)
            {
                // A built-in item matches by enum value alone; a custom item must also match the
                // saved custom id.
                if (appearance.Theme != Theme) return false;
                return Theme != CalteMexTheme.Custom || string.Equals(appearance.SelectedCustomThemeId, CustomThemeId, StringComparison.OrdinalIgnoreCase);
            }
        }
    
        /// <summary>
        /// Returns every descendant control in depth-first pre-order, not only buttons; the caller
        /// filters them.
        /// </summary>
        private static IEnumerable<Control> ThemeButtons(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control descendant in ThemeButtons(child)) yield return descendant;
            }
        }


    }
}

/*
 * Edits working copies of the custom theme profiles stored in AppSettings.Appearance, and writes
 * them back only when the user applies or saves. The constructor clones every saved custom theme
 * into _workingThemes, and the list box shows those same objects sorted by name. Choosing an entry
 * pushes its values into the editor controls while _loading is set. Each control event then writes
 * one property back into the selected profile and hands a fresh clone to the live preview. Deleted
 * themes are queued in _themeIdsPendingDeletion, and their image files are removed only after
 * SaveThemes has persisted the settings and applied the appearance.
 */
using System.Drawing.Text;
using CalteMex.UI;
using FreePreview;

namespace CalteMex.Theming
{
    public sealed class ThemeDesignerForm : Form
    {
        /// <summary>
        /// Text of the first font combo entry; index 0 is read back as an empty FontFamily, which
        /// SelectedFontFamily and SelectFontFamily treat as the Windows default.
        /// </summary>
        private const string WindowsDefaultFontLabel = "(Windows default)";

        private readonly AppSettings _settings;
        /// <summary>
        /// Clones of the saved custom themes. Every edit, create, duplicate and delete happens
        /// here, and SaveThemes copies the list back into settings, so Cancel leaves the saved
        /// themes as they were.
        /// </summary>
        private readonly List<ThemeProfile> _workingThemes;
        private readonly ListBox _themeList = new();
        private readonly Panel _editorHost = new();
        private readonly TextBox _name = new();
        private readonly TextBox _description = new();
        private readonly ComboBox _fontFamily = new();
        private readonly CheckBox _isDark = new();
        private readonly CheckBox _rounded = new();
        private readonly CheckBox _useTexture = new();
        private readonly CheckBox _fitTexture = new();
        private readonly CheckBox _hideInputBorders = new();
        private readonly CheckBox _showControlPanelBorders = new();
        private readonly TextBox _texturePath = new();
        private readonly ComboBox _textureLayout = new();
        private readonly TextBox _mdiPath = new();
        private readonly ComboBox _mdiLayout = new();
        /// <summary>
        /// Only ever receives clones of the selected profile, never the working object itself, so
        /// the preview cannot change the profile being edited.
        /// </summary>
        private readonly ThemePreviewControl _preview = new();
        /// <summary>
        /// One binding per palette row, in the order AddColor was called; LoadSelectedProfile and
        /// UpdateSelectedData walk this list to move colour text between the text boxes and the
        /// selected profile.
        /// </summary>
        private readonly List<ColorBinding> _colorBindings = [];
        /// <summary>
        /// Ids of themes removed from the working list. Their image files are deleted only after a
        /// successful save, so cancelling after a delete loses no files. Ids are matched
        /// case-insensitively, like the id lookup in RefreshThemeList.
        /// </summary>
        private readonly HashSet<string> _themeIdsPendingDeletion = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set while code fills the controls from a profile; the change handlers check it so that
        /// programmatic control updates are not written back into the profile.
        /// </summary>
        private bool _loading;

        public ThemeDesignerForm(AppSettings settings)
        {
            // A null settings object throws here; a missing Appearance is created and normalized
            // before CustomThemes is read.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _settings.Appearance ??= new();
            _settings.Appearance.Normalize();
            // Cloning with createNewIdentity false gives editable copies, so settings stay
            // untouched until SaveThemes replaces CustomThemes.
            _workingThemes = _settings.Appearance.CustomThemes
                .Select(t => t.Clone(false))
                .ToList();

            Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.CreatingAndEditingCustomThemes);

            // BuildInterface must run before RefreshThemeList, because loading a profile fills the
            // controls and the colour bindings that BuildInterface creates. RefreshThemeList then
            // selects the theme whose id settings mark as selected, or the first by name if none
            // matches.
            InitializeFormShell();
            BuildInterface();
            RefreshThemeList(_settings.Appearance.SelectedCustomThemeId);
        }

        /// <summary>
        /// List items are the very objects held in _workingThemes, so writes through this property
        /// change the working copy directly; it is null when the list is empty or nothing is
        /// selected.
        /// </summary>
        private ThemeProfile? SelectedProfile => _themeList.SelectedItem as ThemeProfile;

        private void InitializeFormShell()
        {
            Text = "CalteMex Theme Designer";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Width = 1280;
            Height = 900;
            MinimumSize = new Size(1080, 760);
            ShowIcon = false;
            KeyPreview = true;
        }

        private void BuildInterface()
        {
            // Two rows: the editor area takes all remaining height, and the footer row is fixed at
            // 58 pixels.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new(SizeType.Percent, 100));
            root.RowStyles.Add(new(SizeType.Percent, 100));
            root.RowStyles.Add(new(SizeType.Absolute, 58));

            var mainSplit = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // The theme list column is fixed at 286 pixels and the editor column takes the rest of
            // the width.
            mainSplit.ColumnStyles.Add(new(SizeType.Absolute, 286));
            mainSplit.ColumnStyles.Add(new(SizeType.Percent, 100));
            mainSplit.RowStyles.Add(new(SizeType.Percent, 100));

            var left = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            var right = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            AddLeftPanel(left);
            // AddEditorPanels also attaches the editor change handlers, after all of its controls
            // have been configured.
            AddEditorPanels(right);

            mainSplit.Controls.Add(left, 0, 0);
            mainSplit.Controls.Add(right, 1, 0);
            root.Controls.Add(mainSplit, 0, 0);
            root.Controls.Add(BuildFooter(), 0, 1);
            Controls.Add(root);
        }

        private void AddLeftPanel(Control host)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            var label = new Label
            {
                Text = "CUSTOM THEMES",
                Dock = DockStyle.Top,
                Height = 32,
                Font = new Font(Font, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var note = new Label
            {
                Text = "Built-in themes are protected. Create a custom theme from any built-in or existing custom theme, then edit and apply it.",
                Dock = DockStyle.Top,
                Height = 86,
                AutoEllipsis = true
            };
            // IntegralHeight is off so the list fills its docked area exactly, instead of
            // shrinking to a whole number of rows.
            _themeList.Dock = DockStyle.Fill;
            _themeList.IntegralHeight = false;
            // Every selection change reloads the editor controls from the newly selected profile.
            _themeList.SelectedIndexChanged += ThemeSelectionChanged;

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 126,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            buttons.ColumnStyles.Add(new(SizeType.Percent, 100));
            // Three equal rows, 33.33 + 33.33 + 33.34 = 100 percent, one per action button.
            buttons.RowStyles.Add(new(SizeType.Percent, 33.33f));
            buttons.RowStyles.Add(new(SizeType.Percent, 33.33f));
            buttons.RowStyles.Add(new(SizeType.Percent, 33.34f));

            var create = MakeButton("New from...", delegate { CreateFromTemplate(); });
            var duplicate = MakeButton("Duplicate selected", delegate { DuplicateSelected(); });
            var delete = MakeButton("Delete selected", delegate { DeleteSelected(); });
            buttons.Controls.Add(create, 0, 0);
            buttons.Controls.Add(duplicate, 0, 1);
            buttons.Controls.Add(delete, 0, 2);

            // WinForms docks controls in reverse order of addition. The label is docked at the top
            // first, the note below it, then the buttons at the bottom, and the list, added first,
            // fills what is left.
            panel.Controls.Add(_themeList);
            panel.Controls.Add(buttons);
            panel.Controls.Add(note);
            panel.Controls.Add(label);
            host.Controls.Add(panel);
        }

        private void AddEditorPanels(Control host)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new(SizeType.Percent, 100));
            // The editor grid gets 62 percent of the height and the live preview 38 percent.
            layout.RowStyles.Add(new(SizeType.Percent, 62));
            layout.RowStyles.Add(new(SizeType.Percent, 38));

            var scroller = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(14)
            };
            // The grid grows to the height of its rows inside an AutoScroll panel, so the panel
            // shows a scrollbar once the rows are taller than the visible area.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                Padding = new Padding(0),
                Margin = Padding.Empty
            };
            // Columns: labels at 190 pixels, inputs stretching, and 90 pixels for the Browse and
            // clear buttons of image rows.
            grid.ColumnStyles.Add(new(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new(SizeType.Absolute, 90));

            // Row cursor passed by ref to every Add helper; each helper appends an AutoSize row
            // style and advances the cursor by one.
            var row = 0;
            AddSection(grid, ref row, "Theme identity");
            AddTextInputRow(grid, ref row, "Name", _name, null);
            _description.Multiline = true;
            _description.Height = 64;
            _description.ScrollBars = ScrollBars.Vertical;
            AddTextInputRow(grid, ref row, "Description", _description, null);
            // Fills the font combo with the Windows default entry followed by installed families,
            // and selects index 0 before any handler is attached.
            LoadFontChoices();
            AddInputRow(grid, ref row, "Application font", _fontFamily, null);
            _isDark.Text = "Use dark Windows title bars";
            _rounded.Text = "Round buttons, title surfaces, and window corners";
            _useTexture.Text = "Apply the texture to CalteMex user controls";
            _fitTexture.Text = "Resize the texture to fit each user control or container";
            _hideInputBorders.Text = "Hide borders around text boxes, dropdowns, dates, and numeric fields";
            _showControlPanelBorders.Text = "Show borders around Site and Specimen control panels";
            AddInputRow(grid, ref row, "Window chrome", _isDark, null);
            AddInputRow(grid, ref row, "Rounded corners", _rounded, null);
            AddInputRow(grid, ref row, "User-control texture", _useTexture, null);
            AddInputRow(grid, ref row, "Texture sizing", _fitTexture, null);

            AddSection(grid, ref row, "Images");
            // Path boxes are read-only; they change only through Browse, which stores a copied
            // image, or through the clear button.
            _texturePath.ReadOnly = true;
            AddBrowseRow(grid, ref row, "User-control texture", _texturePath, BrowseTexture, ClearTexture);
            ConfigureImageLayoutCombo(_textureLayout);
            AddInputRow(grid, ref row, "Layout when not fitted", _textureLayout, null);
            _mdiPath.ReadOnly = true;
            AddBrowseRow(grid, ref row, "MDI background", _mdiPath, BrowseMdiBackground, ClearMdiBackground);
            ConfigureImageLayoutCombo(_mdiLayout);
            AddInputRow(grid, ref row, "MDI image layout", _mdiLayout, null);

            AddSection(grid, ref row, "Palette");
            // Each call passes a getter and setter pair for one palette property. The binding it
            // records lets the load and save loops treat every colour the same way.
            AddColor(grid, "Application background", p => p.ApplicationBackground, (p, v) => p.ApplicationBackground = v, ref row);
            AddColor(grid, "MDI workspace", p => p.MdiWorkspace, (p, v) => p.MdiWorkspace = v, ref row);
            AddColor(grid, "User-control surface", p => p.Surface, (p, v) => p.Surface = v, ref row);
            AddColor(grid, "Raised surface / titles", p => p.RaisedSurface, (p, v) => p.RaisedSurface = v, ref row);
            AddColor(grid, "Input fields", p => p.InputSurface, (p, v) => p.InputSurface = v, ref row);
            AddColor(grid, "Input box border", p => p.InputBorder, (p, v) => p.InputBorder = v, ref row);
            // Border visibility checkboxes sit beside their related colour rows, but they are
            // plain inputs, not colour bindings.
            AddInputRow(grid, ref row, "Input border visibility", _hideInputBorders, null);
            AddColor(grid, "Hover surface", p => p.HoverSurface, (p, v) => p.HoverSurface = v, ref row);
            AddColor(grid, "Read-only fields", p => p.ReadOnlySurface, (p, v) => p.ReadOnlySurface = v, ref row);
            AddColor(grid, "Primary text", p => p.PrimaryText, (p, v) => p.PrimaryText = v, ref row);
            AddColor(grid, "Secondary text", p => p.SecondaryText, (p, v) => p.SecondaryText = v, ref row);
            AddColor(grid, "Disabled text", p => p.DisabledText, (p, v) => p.DisabledText = v, ref row);
            AddColor(grid, "Control border", p => p.Border, (p, v) => p.Border = v, ref row);
            AddInputRow(grid, ref row, "Control panel borders", _showControlPanelBorders, null);
            AddColor(grid, "Window form border", p => p.WindowBorder, (p, v) => p.WindowBorder = v, ref row);
            AddColor(grid, "MDI workspace border", p => p.MdiWorkspaceBorder, (p, v) => p.MdiWorkspaceBorder = v, ref row);
            AddColor(grid, "Main MDI form border", p => p.MdiFormBorder, (p, v) => p.MdiFormBorder = v, ref row);
            AddColor(grid, "Subtle border", p => p.SubtleBorder, (p, v) => p.SubtleBorder = v, ref row);
            AddColor(grid, "Primary accent", p => p.Accent, (p, v) => p.Accent = v, ref row);
            AddColor(grid, "Bright accent", p => p.AccentBright, (p, v) => p.AccentBright = v, ref row);
            AddColor(grid, "List / grid selection", p => p.Selection, (p, v) => p.Selection = v, ref row);
            AddColor(grid, "Links / map accent", p => p.LinkColor, (p, v) => p.LinkColor = v, ref row);

            scroller.Controls.Add(grid);
            // LoadSelectedProfile disables this host when no theme is selected, which greys out
            // every editor row at once.
            _editorHost.Dock = DockStyle.Fill;
            _editorHost.Controls.Add(scroller);
            layout.Controls.Add(_editorHost, 0, 0);

            var previewPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
            var heading = new Label
            {
                Text = "LIVE PREVIEW",
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font(Font, FontStyle.Bold)
            };
            _preview.Dock = DockStyle.Fill;
            // The preview is added before the heading, so the heading docks at the top and the
            // preview fills the rest.
            previewPanel.Controls.Add(_preview);
            previewPanel.Controls.Add(heading);
            layout.Controls.Add(previewPanel, 0, 1);
            host.Controls.Add(layout);

            // Handlers are attached last, so the initial values set while building (such as font
            // index 0) do not try to write into a profile.
            WireEvents();
        }

        private Control BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 58,
                Padding = new Padding(10),
                Margin = Padding.Empty
            };
            // Docked right, so the footer buttons line up against the right edge in the order they
            // are added.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            var help = new Button { Text = "?", Width = 38, Height = 32, AccessibleName = "Theme Designer help" };
            // The tooltip is not owned by the button, so it is disposed explicitly when the button
            // is disposed.
            var helpTip = new ToolTip();
            helpTip.SetToolTip(help, ToolTipTextFormatter.Wrap("Help for Theme Designer", 72));
            help.Disposed += delegate { helpTip.Dispose(); };
            help.Click += delegate { Help.WinForms.HtmlHelpService.ShowContext(this, Help.WinForms.HelpContextIds.CreatingAndEditingCustomThemes); };
            var reset = new Button { Text = "Reset selected to default theme", Width = 230, Height = 32 };
            var apply = new Button { Text = "Apply", Width = 110, Height = 32 };
            var save = new Button { Text = "Save and close", Width = 130, Height = 32 };
            var cancel = new Button { Text = "Cancel", Width = 110, Height = 32 };
            reset.Click += delegate { ResetSelectedToDefault(); };
            // Apply and Save and close share one path; only the close flag differs.
            apply.Click += delegate { SaveThemes(false); };
            save.Click += delegate { SaveThemes(true); };
            // Nothing is written to settings here, because all edits live only in _workingThemes.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            flow.Controls.Add(help);
            flow.Controls.Add(reset);
            flow.Controls.Add(apply);
            flow.Controls.Add(save);
            flow.Controls.Add(cancel);
            footer.Controls.Add(flow);
            return footer;
        }

        private void WireEvents()
        {
            // Name changes use their own handler, because the theme list must also repaint to show
            // the new name.
            _name.TextChanged += NameChanged;
            _description.TextChanged += delegate { UpdateSelectedFromInputs(p => p.Description = _description.Text); };
            _fontFamily.SelectedIndexChanged += delegate { UpdateSelectedFromInputs(p => p.FontFamily = SelectedFontFamily()); };
            _isDark.CheckedChanged += delegate { UpdateSelectedFromInputs(p => p.IsDark = _isDark.Checked); };
            _rounded.CheckedChanged += delegate { UpdateSelectedFromInputs(p => p.UseRoundedCorners = _rounded.Checked); };
            _useTexture.CheckedChanged += delegate { UpdateSelectedFromInputs(p => p.UseTextureOnUserControls = _useTexture.Checked); };
            // The layout combo is enabled only when fitting is off, because the layout applies
            // only to a texture that is not resized to the control.
            _fitTexture.CheckedChanged += delegate
            {
                _textureLayout.Enabled = !_fitTexture.Checked;
                UpdateSelectedFromInputs(p => p.FitTextureToControl = _fitTexture.Checked);
            };
            // The checkbox means hide while the profile stores show, so the value is inverted in
            // both directions (see LoadSelectedProfile and UpdateSelectedData).
            _hideInputBorders.CheckedChanged += delegate { UpdateSelectedFromInputs(p => p.ShowInputBorders = !_hideInputBorders.Checked); };
            _showControlPanelBorders.CheckedChanged += delegate { UpdateSelectedFromInputs(p => p.ShowControlPanelBorders = _showControlPanelBorders.Checked); };
            _textureLayout.SelectedIndexChanged += delegate { UpdateSelectedFromInputs(p => p.TextureLayout = SelectedLayout(_textureLayout)); };
            _mdiLayout.SelectedIndexChanged += delegate { UpdateSelectedFromInputs(p => p.MdiBackgroundLayout = SelectedLayout(_mdiLayout)); };
        }

        /// <summary>
        /// Cancelling the dialog, or a dialog with no template selected, adds nothing.
        /// </summary>
        private void CreateFromTemplate()
        {
            var templates = BuildCreateTemplates();
            using var dialog = new TemplateDialog(templates);
            if (dialog.ShowDialog(this) != DialogResult.OK ||
                dialog.SelectedTemplate is not { } selectedTemplate)
            {
                return;
            }

            // The template is cloned with createNewIdentity true, and the copy's Id is then used
            // as the storage key when CopyImages duplicates the template's image files.
            var copy = selectedTemplate.Profile.Clone(createNewIdentity: true);
            // Examples: built-in "CalteMex Slate" gives "My Slate Theme", built-in "Midnight"
            // gives "My Midnight Theme", and custom "Ocean" gives "Ocean Copy". MakeUniqueName
            // then adds a number if the name is taken.
            var baseName = selectedTemplate.IsBuiltIn
                ? "My " + (selectedTemplate.Profile.Name.StartsWith("CalteMex ", StringComparison.OrdinalIgnoreCase)
                    ? selectedTemplate.Profile.Name["CalteMex ".Length..]
                    : selectedTemplate.Profile.Name) + " Theme"
                : selectedTemplate.Profile.Name + " Copy";
            copy.Name = MakeUniqueName(baseName);
            CopyImages(selectedTemplate.Profile, copy);

            // The new theme joins the working list and is selected, which loads it into the
            // editor; it is saved only by Apply or Save.
            _workingThemes.Add(copy);
            RefreshThemeList(copy.Id);
        }

        /// <summary>
        /// Built-in themes come first in catalog order and are created fresh for each call; custom
        /// themes follow, sorted by name case-insensitively, and refer to the live working objects.
        /// </summary>
        private IReadOnlyList<TemplateEntry> BuildCreateTemplates()
        {
            var templates = new List<TemplateEntry>();

            // Each built-in profile comes from CreateBuiltIn using the catalog definition's Id.
            foreach (var definition in CalteMexThemeCatalog.BuiltIn)
            {
                var profile = ThemeProfile.CreateBuiltIn(definition.Id);
                templates.Add(new TemplateEntry(
                    "Built-in — " + profile.Name,
                    profile.Description,
                    profile,
                    IsBuiltIn: true));
            }

            // Custom entries hold the working objects themselves; CreateFromTemplate clones the
            // chosen one before changing anything.
            foreach (var custom in _workingThemes.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                templates.Add(new TemplateEntry(
                    "Custom — " + custom.Name,
                    custom.Description,
                    custom,
                    IsBuiltIn: false));
            }

            return templates;
        }

        /// <summary>
        /// Works like creating from a template, without the dialog: for example "Ocean" becomes
        /// "Ocean Copy", or "Ocean Copy 2" if that name is already used.
        /// </summary>
        private void DuplicateSelected()
        {
            var current = SelectedProfile;
            if (current is null)
                return;

            var copy = current.Clone(createNewIdentity: true);
            copy.Name = MakeUniqueName(current.Name + " Copy");
            CopyImages(current, copy);

            _workingThemes.Add(copy);
            RefreshThemeList(copy.Id);
        }

        /// <summary>
        /// Copies each image file, when present, into storage under the destination's Id, so the
        /// copy does not share files with its source. Each image has its own try block, so a
        /// failure on one skips only that image, keeps the path the clone carried, and shows no
        /// message.
        /// </summary>
        private static void CopyImages(ThemeProfile source, ThemeProfile destination)
        {
            try
            {
                // ResolvePath turns the stored path into a file path; the copy runs only when that
                // result is non-blank and the file exists.
                var texture = ThemeImages.ResolvePath(source.TextureImagePath);
                if (!string.IsNullOrWhiteSpace(texture) && File.Exists(texture))
                {
                    destination.TextureImagePath =
                        ThemeImageStore.SaveThemeImage(
                            texture,
                            destination.Id,
                            "texture");
                }
            }
            catch
            {
            }

            try
            {
                // Same steps as the texture, stored under the "mdi-background" category.
                var background = ThemeImages.ResolvePath(source.MdiBackgroundImagePath);
                if (!string.IsNullOrWhiteSpace(background) && File.Exists(background))
                {
                    destination.MdiBackgroundImagePath =
                        ThemeImageStore.SaveThemeImage(
                            background,
                            destination.Id,
                            "mdi-background");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After confirmation the theme leaves the working list at once, but its image files stay
        /// until a save succeeds.
        /// </summary>
        private void DeleteSelected()
        {
            var current = SelectedProfile;
            if (current is null)
                return;
            if (MessageBox.Show(this, $"Delete the custom theme '{current.Name}'?", "Delete theme",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The index is read before removal and then used as a position in _workingThemes, not
            // in the sorted list. Deleting at index 3 selects working element 2, and index 0
            // selects element 0. If nothing is left, null is passed and the editor is cleared.
            var oldIndex = _themeList.SelectedIndex;
            _workingThemes.Remove(current);
            _themeIdsPendingDeletion.Add(current.Id);
            RefreshThemeList(_workingThemes.ElementAtOrDefault(Math.Max(0, oldIndex - 1))?.Id);
        }

        /// <summary>
        /// Replaces every appearance value, including image paths, with those of the default
        /// built-in template, keeping the theme's own Id and Name. The change stays in the working
        /// copy until saved.
        /// </summary>
        private void ResetSelectedToDefault()
        {
            var current = SelectedProfile;
            if (current is null)
                return;
            var id = current.Id;
            var name = current.Name;
            CopyAppearanceProperties(ThemeProfile.CreateDefaultBuiltInTemplate(), current);
            current.Id = id;
            current.Name = name;
            // Reloads the controls so they and the preview show the reset values.
            LoadSelectedProfile();
        }

        /// <summary>
        /// Choosing a texture also turns texture use on, so the new image takes effect without a
        /// second click.
        /// </summary>
        private void BrowseTexture(object? sender, EventArgs e)
        {
            BrowseImage("texture", value =>
            {
                var selected = SelectedProfile;
                if (selected is null)
                    return;
                selected.TextureImagePath = value;
                selected.UseTextureOnUserControls = true;
            });
        }

        private void BrowseMdiBackground(object? sender, EventArgs e)
        {
            BrowseImage("mdi-background", value =>
            {
                var selected = SelectedProfile;
                if (selected is null)
                    return;
                selected.MdiBackgroundImagePath = value;
                // A layout of None is replaced by Zoom, so a newly chosen MDI background becomes
                // visible; any other layout the user chose is kept.
                if (selected.MdiBackgroundLayout == ThemeImageLayout.None)
                    selected.MdiBackgroundLayout = ThemeImageLayout.Zoom;
            });
        }

        /// <summary>
        /// Copies the chosen file into storage under the selected profile's Id and the given
        /// category, passes the stored path to assign, then reloads the controls. If storing fails,
        /// the exception message is shown and the profile is left unchanged.
        /// </summary>
        private void BrowseImage(string category, Action<string> assign)
        {
            var selected = SelectedProfile;
            if (selected is null)
                return;

            // CheckFileExists makes the dialog reject names that do not exist, so only existing
            // files reach SaveThemeImage.
            using var dialog = new OpenFileDialog
            {
                Title = "Select a theme image",
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                var path = ThemeImageStore.SaveThemeImage(
                    dialog.FileName,
                    selected.Id,
                    category);

                assign(path);
                // assign writes the profile directly rather than through control events, so the
                // controls and preview are refreshed here.
                LoadSelectedProfile();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Theme image",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears the path and turns texture use off through the common update gate, then reloads
        /// so the checkbox and path box match. The stored file is not deleted here.
        /// </summary>
        private void ClearTexture(object? sender, EventArgs e)
        {
            UpdateSelectedFromInputs(p =>
            {
                p.TextureImagePath = string.Empty;
                p.UseTextureOnUserControls = false;
            });
            LoadSelectedProfile();
        }

        private void ClearMdiBackground(object? sender, EventArgs e)
        {
            UpdateSelectedFromInputs(p => p.MdiBackgroundImagePath = string.Empty);
            LoadSelectedProfile();
        }

        /// <summary>
        /// UpdateSelectedData runs first, so the selected profile holds trimmed values from every
        /// control before validation and cloning.
        /// </summary>
        private void SaveThemes(bool closeAfterSave)
        {
            UpdateSelectedData();
            var selected = SelectedProfile;
            // A selected theme is required because it becomes the active theme; without one the
            // method returns before anything is written.
            if (selected is null)
            {
                MessageBox.Show(this, "Create or select a custom theme first.", "Theme Designer",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!ValidateThemeNames())
                return;

            // Fresh clones go into settings, so later edits in this form cannot change what was
            // saved until the next save.
            _settings.Appearance.CustomThemes = _workingThemes.Select(t => t.Clone(false)).ToList();
            _settings.Appearance.SelectedCustomThemeId = selected.Id;
            // Saving always switches the application to the custom theme whose id is now selected.
            _settings.Appearance.Theme = CalteMexTheme.Custom;
            _settings.Appearance.Normalize();
            // Settings are persisted before the appearance is applied and before any pending image
            // deletions run.
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);

            ApplicationThemeManager.SelectAppearance(
                _settings.Appearance);

            // Remove orphan files only after themes have successfully been saved.
            foreach (var id in _themeIdsPendingDeletion)
                ThemeImageStore.DeleteThemeImage(id);
            // Cleared so a later Apply in the same session does not repeat deletions that have
            // already been done.
            _themeIdsPendingDeletion.Clear();

            if (closeAfterSave)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Normalizes every working theme and compares the resulting names case-insensitively; for
        /// example "Ocean" and "ocean" clash. The first clash shows a warning and blocks the save.
        /// </summary>
        private bool ValidateThemeNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < _workingThemes.Count; i++)
            {
                _workingThemes[i].Normalize();
                if (!names.Add(_workingThemes[i].Name))
                {
                    MessageBox.Show(this,
                        $"Two custom themes are named '{_workingThemes[i].Name}'. Give each theme a unique name.",
                        "Theme Designer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the list sorted by name while _loading is set, selects the profile whose id
        /// matches selectId case-insensitively (or else the first entry), then loads the editor
        /// once from the final selection.
        /// </summary>
        private void RefreshThemeList(string? selectId)
        {
            _loading = true;
            try
            {
                // BeginUpdate and EndUpdate suppress repainting while all items are cleared and
                // re-added.
                _themeList.BeginUpdate();
                _themeList.Items.Clear();

                foreach (var theme in _workingThemes.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                    _themeList.Items.Add(theme);

                var selected = _workingThemes.FirstOrDefault(t =>
                    string.Equals(t.Id, selectId, StringComparison.OrdinalIgnoreCase));

                // Selection is by object reference, which works because the items are the same
                // objects as in _workingThemes.
                if (selected is not null)
                    _themeList.SelectedItem = selected;
                else if (_themeList.Items.Count > 0)
                    _themeList.SelectedIndex = 0;
            }
            finally
            {
                _themeList.EndUpdate();
                _loading = false;
            }

            // Runs after the finally block, so the editor is loaded once from the final selection
            // even when the list is empty.
            LoadSelectedProfile();
        }

        /// <summary>
        /// Copies the selected profile into every control with _loading set. Without that flag,
        /// each assignment would fire its change handler and write partly loaded values back into
        /// the profile.
        /// </summary>
        private void LoadSelectedProfile()
        {
            var profile = SelectedProfile;
            _editorHost.Enabled = profile is not null;
            _loading = true;
            try
            {
                // With nothing selected, the text fields and colour boxes are cleared and the
                // preview is emptied; checkboxes keep their values but sit inside the disabled
                // host.
                if (profile is null)
                {
                    _name.Clear();
                    _description.Clear();
                    // Index 0 is the Windows default entry, which always exists after
                    // LoadFontChoices.
                    _fontFamily.SelectedIndex = 0;
                    _texturePath.Clear();
                    _mdiPath.Clear();
                    foreach (var binding in _colorBindings)
                        binding.TextBox.Clear();
                    _preview.Profile = null;
                    return;
                }

                _name.Text = profile.Name;
                _description.Text = profile.Description;
                SelectFontFamily(profile.FontFamily);
                _isDark.Checked = profile.IsDark;
                _rounded.Checked = profile.UseRoundedCorners;
                _useTexture.Checked = profile.UseTextureOnUserControls;
                _fitTexture.Checked = profile.FitTextureToControl;
                // Inverted, because the checkbox hides borders while the profile stores whether
                // they are shown.
                _hideInputBorders.Checked = !profile.ShowInputBorders;
                _showControlPanelBorders.Checked = profile.ShowControlPanelBorders;
                _textureLayout.Enabled = !profile.FitTextureToControl;
                _texturePath.Text = profile.TextureImagePath;
                _mdiPath.Text = profile.MdiBackgroundImagePath;
                // The combos hold boxed enum values, and boxed enums compare by value, so
                // assigning the profile's layout selects the matching item.
                _textureLayout.SelectedItem = profile.TextureLayout;
                _mdiLayout.SelectedItem = profile.MdiBackgroundLayout;

                foreach (var binding in _colorBindings)
                {
                    // Fills each colour box through its getter and updates the swatch; the box's
                    // TextChanged handler also runs but returns before the setter while _loading
                    // is true.
                    binding.TextBox.Text = binding.Getter(profile);
                    RefreshColorPreview(binding);
                }

                // The preview gets a clone, so whatever it does with the profile cannot reach the
                // working copy.
                _preview.Profile = profile.Clone(false);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Writes every control value back into the selected profile, trimming name, description
        /// and colour text. The per-event handlers store the name untrimmed, so saving relies on
        /// this full pass.
        /// </summary>
        private void UpdateSelectedData()
        {
            var profile = SelectedProfile;
            if (profile is null)
                return;

            profile.Name = _name.Text.Trim();
            profile.Description = _description.Text.Trim();
            profile.FontFamily = SelectedFontFamily();
            profile.IsDark = _isDark.Checked;
            profile.UseRoundedCorners = _rounded.Checked;
            profile.UseTextureOnUserControls = _useTexture.Checked;
            profile.FitTextureToControl = _fitTexture.Checked;
            profile.ShowInputBorders = !_hideInputBorders.Checked;
            profile.ShowControlPanelBorders = _showControlPanelBorders.Checked;
            profile.TextureLayout = SelectedLayout(_textureLayout);
            profile.MdiBackgroundLayout = SelectedLayout(_mdiLayout);

            foreach (var binding in _colorBindings)
                binding.Setter(profile, binding.TextBox.Text.Trim());
        }

        /// <summary>
        /// The common gate for change handlers: it ignores changes made while loading or with no
        /// selection, applies the update, and then refreshes the preview.
        /// </summary>
        private void UpdateSelectedFromInputs(Action<ThemeProfile> update)
        {
            if (_loading)
                return;

            var profile = SelectedProfile;
            if (profile is null)
                return;

            update(profile);
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            _preview.Profile = SelectedProfile?.Clone(false);
        }

        /// <summary>
        /// Blank input becomes "Custom Theme". Numbering starts at 2 and is compared
        /// case-insensitively: if "Ocean Copy" and "Ocean Copy 2" both exist, the result is "Ocean
        /// Copy 3".
        /// </summary>
        private string MakeUniqueName(string preferred)
        {
            var baseName = string.IsNullOrWhiteSpace(preferred) ? "Custom Theme" : preferred.Trim();
            var candidate = baseName;
            var suffix = 2;
            while (_workingThemes.Any(t => string.Equals(t.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = $"{baseName} {suffix++}";
            return candidate;
        }

        /// <summary>
        /// Copies every appearance value from source to destination but never Id or Name, so
        /// callers keep the destination's identity.
        /// </summary>
        private static void CopyAppearanceProperties(ThemeProfile source, ThemeProfile destination)
        {
            destination.Description = source.Description;
            destination.FontFamily = source.FontFamily;
            destination.IsDark = source.IsDark;
            destination.UseRoundedCorners = source.UseRoundedCorners;
            destination.UseTextureOnUserControls = source.UseTextureOnUserControls;
            destination.FitTextureToControl = source.FitTextureToControl;
            destination.TextureImagePath = source.TextureImagePath;
            destination.TextureLayout = source.TextureLayout;
            destination.MdiBackgroundImagePath = source.MdiBackgroundImagePath;
            destination.MdiBackgroundLayout = source.MdiBackgroundLayout;
            destination.ApplicationBackground = source.ApplicationBackground;
            destination.MdiWorkspace = source.MdiWorkspace;
            destination.Surface = source.Surface;
            destination.RaisedSurface = source.RaisedSurface;
            destination.InputSurface = source.InputSurface;
            destination.HoverSurface = source.HoverSurface;
            destination.ReadOnlySurface = source.ReadOnlySurface;
            destination.PrimaryText = source.PrimaryText;
            destination.SecondaryText = source.SecondaryText;
            destination.DisabledText = source.DisabledText;
            destination.Border = source.Border;
            destination.InputBorder = source.InputBorder;
            destination.ShowInputBorders = source.ShowInputBorders;
            destination.ShowControlPanelBorders = source.ShowControlPanelBorders;
            destination.WindowBorder = source.WindowBorder;
            destination.MdiWorkspaceBorder = source.MdiWorkspaceBorder;
            destination.MdiFormBorder = source.MdiFormBorder;
            destination.SubtleBorder = source.SubtleBorder;
            destination.Accent = source.Accent;
            destination.AccentBright = source.AccentBright;
            destination.Selection = source.Selection;
            destination.LinkColor = source.LinkColor;
        }

        /// <summary>
        /// The button fills its table cell; the 6-pixel bottom margin separates stacked buttons,
        /// and AutoEllipsis trims text that does not fit.
        /// </summary>
        private static Button MakeButton(string text, EventHandler click)
        {
            var button = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Height = 32,
                Margin = new Padding(0, 0, 0, 6)
            };
            button.AutoEllipsis = true;
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Items are the boxed enum values in declaration order; DropDownList stops typing, so a
        /// selection is always one of these values or none.
        /// </summary>
        private static void ConfigureImageLayoutCombo(ComboBox combo)
        {
            combo.Width = 220;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Items.AddRange(Enum.GetValues<ThemeImageLayout>().Cast<object>().ToArray());
        }

        /// <summary>
        /// Index 0 is the default label and the installed families follow, sorted by name with case
        /// ignored. The font collection is disposed once the names have been copied as strings.
        /// </summary>
        private void LoadFontChoices()
        {
            _fontFamily.Width = 260;
            _fontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
            _fontFamily.Items.Add(WindowsDefaultFontLabel);

            using var families = new InstalledFontCollection();
            foreach (FontFamily family in families.Families.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                _fontFamily.Items.Add(family.Name);

            _fontFamily.SelectedIndex = 0;
        }

        /// <summary>
        /// Index 0 (default label) or -1 (nothing selected) both give an empty string, meaning the
        /// Windows default font.
        /// </summary>
        private string SelectedFontFamily()
        {
            return _fontFamily.SelectedIndex <= 0
                ? string.Empty
                : _fontFamily.SelectedItem?.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// An empty or blank name selects the default. A name that is not installed is appended and
        /// selected, so a theme that uses a missing font keeps its value when it is saved again.
        /// </summary>
        private void SelectFontFamily(string? fontFamily)
        {
            fontFamily = fontFamily?.Trim() ?? string.Empty;
            if (fontFamily.Length == 0)
            {
                _fontFamily.SelectedIndex = 0;
                return;
            }

            // FindStringExact ignores case, so "segoe ui" finds an installed "Segoe UI".
            var index = _fontFamily.FindStringExact(fontFamily);
            if (index < 0)
            {
                _fontFamily.Items.Add(fontFamily);
                index = _fontFamily.Items.Count - 1;
            }

            _fontFamily.SelectedIndex = index;
        }

        /// <summary>
        /// When no item is selected the result is None rather than an exception.
        /// </summary>
        private static ThemeImageLayout SelectedLayout(ComboBox combo)
        {
            return combo.SelectedItem is ThemeImageLayout layout ? layout : ThemeImageLayout.None;
        }

        /// <summary>
        /// The heading spans all three columns; every heading except one in the very first row gets
        /// an 18-pixel top gap to separate sections.
        /// </summary>
        private static void AddSection(TableLayoutPanel grid, ref int row, string text)
        {
            grid.RowStyles.Add(new(SizeType.AutoSize));
            var label = new Label
            {
                Text = text.ToUpperInvariant(),
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
                Margin = new Padding(0, row == 0 ? 0 : 18, 0, 8)
            };
            grid.Controls.Add(label, 0, row);
            grid.SetColumnSpan(label, 3);
            row++;
        }

        private static void AddTextInputRow(TableLayoutPanel grid, ref int row, string labelText, TextBox textBox, string? description)
        {
            textBox.Dock = DockStyle.Fill;
            AddInputRow(grid, ref row, labelText, textBox, description);
        }

        /// <summary>
        /// The input spans the input and button columns, since plain rows have no side buttons.
        /// </summary>
        private static void AddInputRow(TableLayoutPanel grid, ref int row, string labelText, Control input, string? description)
        {
            grid.RowStyles.Add(new(SizeType.AutoSize));
            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Margin = new Padding(0, 7, 8, 6)
            };
            input.Margin = new Padding(0, 3, 6, 6);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(input, 1, row);
            grid.SetColumnSpan(input, 2);
            row++;
        }

        /// <summary>
        /// Unlike AddInputRow, the path box keeps only column 1, and column 2 holds the Browse and
        /// clear buttons.
        /// </summary>
        private static void AddBrowseRow(TableLayoutPanel grid, ref int row, string labelText, TextBox textBox,
            EventHandler browse, EventHandler clear)
        {
            grid.RowStyles.Add(new(SizeType.AutoSize));
            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Margin = new Padding(0, 7, 8, 6)
            };
            textBox.Dock = DockStyle.Fill;
            textBox.Margin = new Padding(0, 3, 6, 6);
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 4)
            };
            var browseButton = new Button { Text = "Browse...", Width = 78, Height = 28 };
            var clearButton = new Button { Text = "×", Width = 30, Height = 28 };
            browseButton.Click += browse;
            clearButton.Click += clear;
            buttons.Controls.Add(browseButton);
            buttons.Controls.Add(clearButton);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(textBox, 1, row);
            grid.Controls.Add(buttons, 2, row);
            row++;
        }

        /// <summary>
        /// Builds one colour row with a hex text box, a swatch and a Choose button, and records a
        /// ColorBinding so the load and save loops include it. Typing updates the swatch at once,
        /// and updates the profile and preview only when not loading.
        /// </summary>
        private void AddColor(TableLayoutPanel grid, string labelText, Func<ThemeProfile, string> getter,
            Action<ThemeProfile, string> setter, ref int row)
        {
            grid.RowStyles.Add(new(SizeType.AutoSize));
            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Margin = new Padding(0, 7, 8, 6)
            };
            var textBox = new TextBox { Width = 170, Margin = new Padding(0, 3, 6, 6) };
            var preview = new Panel
            {
                Width = 30,
                Height = 26,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 6, 6),
                AccessibleName = labelText + " colour preview"
            };
            ApplicationThemeManager.PreserveCustomAppearance(preview);

            var choose = new Button { Text = "Choose...", Width = 78, Height = 28, Margin = new Padding(0, 2, 0, 4) };
            var flow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty
            };
            flow.Controls.Add(textBox);
            flow.Controls.Add(preview);
            flow.Controls.Add(choose);

            var binding = new ColorBinding(textBox, preview, getter, setter);
            _colorBindings.Add(binding);

            textBox.TextChanged += delegate
            {
                RefreshColorPreview(binding);

                if (_loading || SelectedProfile is null)
                    return;

                // The trimmed text is stored as typed, with no colour parsing here; unparsable
                // text only turns the swatch to the fallback colour.
                setter(SelectedProfile, textBox.Text.Trim());
                RefreshPreview();
            };

            choose.Click += delegate
            {
                using var dialog = new ColorDialog
                {
                    FullOpen = true
                };

                try
                {
                    // The dialog starts at the colour now in the box; text that FromHtml cannot
                    // parse starts it at black.
                    dialog.Color = ColorTranslator.FromHtml(textBox.Text);
                }
                catch
                {
                    dialog.Color = Color.Black;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Setting the text fires TextChanged, which stores the value in the profile
                    // and refreshes both the swatch and the preview.
                    textBox.Text = ThemePalette.ToHex(dialog.Color);
                }
            };

            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(flow, 1, row);
            grid.SetColumnSpan(flow, 2);
            row++;
        }

        /// <summary>
        /// Shows the parsed colour, or SystemColors.Control when the text does not parse, so an
        /// invalid entry shows a neutral swatch instead of throwing.
        /// </summary>
        private static void RefreshColorPreview(ColorBinding binding)
        {
            try
            {
                binding.Preview.BackColor = ColorTranslator.FromHtml(binding.TextBox.Text);
            }
            catch
            {
                binding.Preview.BackColor = SystemColors.Control;
            }
        }

        private void ThemeSelectionChanged(object? sender, EventArgs e) => LoadSelectedProfile();

        /// <summary>
        /// Stores the name untrimmed as it is typed and repaints the list. The list is not
        /// re-sorted until RefreshThemeList next runs, and trimming happens in UpdateSelectedData
        /// before a save.
        /// </summary>
        private void NameChanged(object? sender, EventArgs e)
        {
            if (_loading || SelectedProfile is null)
                return;

            SelectedProfile.Name = _name.Text;
            _themeList.Refresh();
            RefreshPreview();
        }

        /// <summary>
        /// One choice in the template dialog; ToString supplies the text the combo box shows.
        /// </summary>
        private sealed record TemplateEntry(
            string DisplayName,
            string Description,
            ThemeProfile Profile,
            bool IsBuiltIn)
        {
            public override string ToString() => DisplayName;
        }

        /// <summary>
        /// Modal picker used by CreateFromTemplate. It lists the templates, shows the chosen one's
        /// description, and returns its choice through SelectedTemplate after Create.
        /// </summary>
        private sealed class TemplateDialog : Form
        {
            private readonly ComboBox _templates = new();
            private readonly TextBox _description = new();

            public TemplateDialog(IReadOnlyList<TemplateEntry> templates)
            {
                Text = "Create theme from";
                StartPosition = FormStartPosition.CenterParent;
                AutoScaleMode = AutoScaleMode.Dpi;
                ClientSize = new Size(560, 280);
                MinimumSize = new Size(520, 260);
                MaximizeBox = false;
                MinimizeBox = false;
                ShowIcon = false;

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 5,
                    Padding = new Padding(14)
                };
                layout.ColumnStyles.Add(new(SizeType.Percent, 100));
                layout.RowStyles.Add(new(SizeType.AutoSize));
                layout.RowStyles.Add(new(SizeType.AutoSize));
                layout.RowStyles.Add(new(SizeType.AutoSize));
                layout.RowStyles.Add(new(SizeType.Percent, 100));
                layout.RowStyles.Add(new(SizeType.Absolute, 44));

                var label = new Label
                {
                    Text = "Select the theme to use as the starting point",
                    AutoSize = true,
                    Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
                    Margin = new Padding(0, 0, 0, 10)
                };

                _templates.Dock = DockStyle.Top;
                _templates.DropDownStyle = ComboBoxStyle.DropDownList;
                _templates.Margin = new Padding(0, 0, 0, 10);

                foreach (var template in templates)
                    _templates.Items.Add(template);

                // Attached before the initial selection is set below, so the description box is
                // filled for the preselected template as well.
                _templates.SelectedIndexChanged += delegate { UpdateDescription(); };

                var descriptionLabel = new Label
                {
                    Text = "Template description",
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 4)
                };

                _description.Dock = DockStyle.Fill;
                _description.Multiline = true;
                _description.ReadOnly = true;
                _description.ScrollBars = ScrollBars.Vertical;

                // RightToLeft places the first button added, Create, at the far right with Cancel
                // to its left.
                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(0, 6, 0, 0)
                };

                // Setting DialogResult on the button closes the dialog with OK when it is clicked;
                // AcceptButton also triggers it with Enter.
                var create = new Button
                {
                    Text = "Create",
                    DialogResult = DialogResult.OK,
                    Width = 110,
                    Height = 32
                };
                var cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Width = 110,
                    Height = 32
                };

                buttons.Controls.Add(create);
                buttons.Controls.Add(cancel);

                layout.Controls.Add(label, 0, 0);
                layout.Controls.Add(_templates, 0, 1);
                layout.Controls.Add(descriptionLabel, 0, 2);
                layout.Controls.Add(_description, 0, 3);
                layout.Controls.Add(buttons, 0, 4);
                Controls.Add(layout);

                AcceptButton = create;
                CancelButton = cancel;

                // With no templates nothing is selected, SelectedTemplate stays null, and
                // CreateFromTemplate adds nothing.
                if (_templates.Items.Count > 0)
                {
                    // The preselected entry is the one whose profile Id matches the default
                    // built-in template, compared case-insensitively, or the first entry if none
                    // matches.
                    var defaultTemplate = ThemeProfile.CreateDefaultBuiltInTemplate();
                    var index = templates
                        .Select((template, position) => new { template, position })
                        .FirstOrDefault(x => string.Equals(
                            x.template.Profile.Id,
                            defaultTemplate.Id,
                            StringComparison.OrdinalIgnoreCase))?.position ?? 0;

                    // The index comes from the same list that filled the combo, so the clamp only
                    // keeps it inside 0 to Count - 1.
                    _templates.SelectedIndex = Math.Clamp(index, 0, _templates.Items.Count - 1);
                }
            }

            public TemplateEntry? SelectedTemplate => _templates.SelectedItem as TemplateEntry;

            private void UpdateDescription()
            {
                _description.Text = SelectedTemplate?.Description ?? string.Empty;
            }
        }

        /// <summary>
        /// Links one palette row's text box and swatch to the getter and setter of its ThemeProfile
        /// property.
        /// </summary>
        private sealed record ColorBinding(
            TextBox TextBox,
            Panel Preview,
            Func<ThemeProfile, string> Getter,
            Action<ThemeProfile, string> Setter);
    }
}

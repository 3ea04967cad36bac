/*
 * Wraps an editor control in a host that can shrink to a fixed-height header bar with a toggle
 * button, and can remember each section's collapsed state in the app settings. Editor calls such
 * as SetModel, read-only switching and DataChanged/SaveRequested subscriptions are passed to the
 * wrapped editor, so the host can stand in for it. Collapsing stores the current height and size
 * limits and shows an overlay header whose title, font and color come from the best-scoring label
 * inside the inner control. Expanding restores those values. Saved state is applied asynchronously
 * once the window handle exists, and the SizeChanged and Layout handlers call SyncHeaderState to
 * keep the header and button in place.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;
using WinFormsMdiPrototype;

namespace CollapsibleSections;

internal sealed class CollapsibleSectionPanel : UserControl, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>, ICollectionReadOnlyAwareControl
{
	private readonly UserControl _innerControl;
	private readonly ISaveRequestingEditor<MuseumSpecimenRecord> _innerEditor;
	private readonly SectionDescriptor _section;
	private readonly AppSettings _settings;
	private readonly Panel _collapsedHeader;
	private readonly Button _collapseButton;
	private readonly Label _collapsedTitle;
	/// <summary>
	/// Set once in the constructor and never below 34.
	/// </summary>
	private readonly int _headerHeight;
	private bool _collapsed;
	/// <summary>
	/// Re-entrancy guard set while SetCollapsed changes sizes. Nested calls made from layout events
	/// only refresh the header visuals.
	/// </summary>
	private bool _changing;
	/// <summary>
	/// Captured when collapsing and restored when expanding, so the host gets back its expanded
	/// height and size limits.
	/// </summary>
	private int _expandedHeight;
	private Size _expandedMinimumSize;
	private Size _expandedMaximumSize;
	private bool _expandedAutoSize;

	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public UserControl InnerControl => _innerControl;

	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool IsCollapsed => _collapsed;

	public bool IsEditorEnabled
	{
		get
		{
			// False when the host is disabled or the wrapped control reports a read-only
			// collection.
			if (base.Enabled)
			{
				return !IsCollectionReadOnly;
			}
			return false;
		}
	}

	public bool IsCollectionReadOnly
	{
		get
		{
			// A wrapped control without the interface is reported as writable here, even after
			// SetCollectionReadOnly has applied CollectionReadOnlyUi to it.
			if (!(_innerControl is ICollectionReadOnlyAwareControl collectionReadOnlyAwareControl))
			{
				return false;
			}
			return collectionReadOnlyAwareControl.IsCollectionReadOnly;
		}
	}

	/// <summary>
	/// Handlers are attached straight to the inner editor, so the host itself never raises these
	/// events.
	/// </summary>
	public event EventHandler DataChanged
	{
		add
		{
			_innerEditor.DataChanged += value;
		}
		remove
		{
			_innerEditor.DataChanged -= value;
		}
	}

	public event EventHandler<RecordChangedEventArgs>? SaveRequested
	{
		add
		{
			_innerEditor.SaveRequested += value;
		}
		remove
		{
			_innerEditor.SaveRequested -= value;
		}
	}

	public CollapsibleSectionPanel(UserControl innerControl, ISaveRequestingEditor<MuseumSpecimenRecord> innerEditor, SectionDescriptor section, AppSettings settings)
	{
		_innerControl = innerControl ?? throw new ArgumentNullException("innerControl");
		_innerEditor = innerEditor ?? throw new ArgumentNullException("innerEditor");
		_section = section ?? throw new ArgumentNullException("section");
		_settings = settings ?? throw new ArgumentNullException("settings");
		base.Name = section.Name;
		base.Margin = new Padding(0);
		base.Padding = Padding.Empty;
		base.AutoSize = false;
		base.Dock = DockStyle.None;
		base.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		// For example, an effective title-bar height of 28 gives 34, and 40 gives 40.
		_headerHeight = Math.Max(30, Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(null), 34));
		// The starting expanded height is at least the settings fallback, even when the inner
		// control is smaller.
		_expandedHeight = Math.Max(innerControl.Height, settings.hiddenSettings.SectionExpandedHeightFallback);
		_expandedMinimumSize = MinimumSize;
		_expandedMaximumSize = MaximumSize;
		_expandedAutoSize = AutoSize;
		innerControl.Name = section.Name;
		innerControl.Dock = DockStyle.None;
		innerControl.Margin = Padding.Empty;
		innerControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		(innerControl as CalteMex.UI.ICollapsibleSectionControl)?.SetExternalCollapseHost(externalHost: true);
		base.Controls.Add(innerControl);
		// Overlay shown only while collapsed. It copies the inner control's background so the bar
		// blends with the section.
		_collapsedHeader = new Panel
		{
			Name = "CollapsedSectionHeader",
			Visible = false,
			AutoSize = false,
			Location = Point.Empty,
			Height = _headerHeight,
			Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
			BackColor = innerControl.BackColor
		};
		base.Controls.Add(_collapsedHeader);
		// The 48-pixel left padding leaves room for the collapse button, which sits at x = 4 over
		// the header.
		_collapsedTitle = new Label
		{
			Name = "CollapsedSectionTitle",
			Text = ResolveTitle(innerControl, section),
			AutoSize = false,
			AutoEllipsis = true,
			TextAlign = ContentAlignment.MiddleLeft,
			Dock = DockStyle.Fill,
			Padding = new Padding(48, 0, 6, 0),
			BackColor = Color.Transparent,
			ForeColor = ResolveTitleColor(innerControl),
			Font = ResolveTitleFont(innerControl)
		};
		_collapsedHeader.Controls.Add(_collapsedTitle);
		// Added to the host rather than the header, so it stays visible and clickable whether the
		// section is expanded or collapsed.
		_collapseButton = new Button
		{
			Name = "btn_CollapseSectionHost",
			Text = "▼",
			AccessibleName = "Collapse panel",
			AccessibleDescription = "Expand or collapse this specimen panel.",
			Anchor = AnchorStyles.Left,
			TabStop = false
		};
		UserControlHeaderButtonStyleManager.ApplyToTitleBar(_collapseButton, _collapsedTitle);
		_collapseButton.Click += delegate
		{
			SetCollapsed(!_collapsed, persist: true);
		};
		base.Controls.Add(_collapseButton);
		_collapseButton.BringToFront();
		ToolTip tip = new ToolTip
		{
			InitialDelay = 250,
			ReshowDelay = 100,
			AutoPopDelay = 6000,
			ShowAlways = true
		};
		tip.SetToolTip(_collapseButton, CalteMex.UI.ToolTipTextFormatter.Wrap("Expand or collapse this panel", 72));
		// The tooltip is not a child control, so it is disposed together with the button.
		_collapseButton.Disposed += delegate
		{
			tip.Dispose();
		};
		base.SizeChanged += delegate
		{
			SyncHeaderState();
		};
		base.Layout += delegate
		{
			SyncHeaderState();
		};
		// Saved state is applied only after the handle exists, because ApplyPersistedCollapseState
		// posts its work with BeginInvoke.
		base.HandleCreated += delegate
		{
			ApplyPersistedCollapseState();
		};
		SyncHeaderState();
	}

	/// <summary>
	/// Hands the inner control back in a standalone state. The host keeps its references, so its
	/// event forwarding and SetModel still reach that control.
	/// </summary>
	public UserControl DetachInnerControl()
	{
		if (_innerControl.Parent == this)
		{
			base.Controls.Remove(_innerControl);
		}
		(_innerControl as CalteMex.UI.ICollapsibleSectionControl)?.SetExternalCollapseHost(externalHost: false);
		_innerControl.Dock = DockStyle.None;
		_innerControl.Margin = new Padding(0);
		_innerControl.Padding = new Padding(0);
		_innerControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_innerControl.Visible = true;
		return _innerControl;
	}

	public void SetModel(MuseumSpecimenRecord model)
	{
		_innerEditor.SetModel(model);
	}

	public void SetCollectionReadOnly(bool isReadOnly)
	{
		if (_innerControl is ICollectionReadOnlyAwareControl collectionReadOnlyAwareControl)
		{
			collectionReadOnlyAwareControl.SetCollectionReadOnly(isReadOnly);
		}
		else
		{
			CollectionReadOnlyUi.Apply(_innerControl, isReadOnly);
		}
	}

	public void SetCollapsed(bool collapsed, bool persist)
	{
		// Repeated or nested requests skip resizing but still refresh the visuals, for example
		// after the collapsible-panels Enabled setting changes.
		if (_changing || collapsed == _collapsed)
		{
			UpdateHeaderVisuals();
			return;
		}
		_changing = true;
		Control parent = base.Parent;
		// Layout is suspended on the parent and the host so the size and visibility changes do not
		// trigger intermediate layouts.
		parent?.SuspendLayout();
		SuspendLayout();
		try
		{
			if (collapsed)
			{
				// For example, a host 200 high with a 34 header stores 200. A host already at
				// header height falls back to the larger of the inner height and the settings
				// fallback.
				_expandedHeight = ((base.Height > _headerHeight) ? base.Height : Math.Max(_innerControl.Height, _settings.hiddenSettings.SectionExpandedHeightFallback));
				_expandedMinimumSize = MinimumSize;
				_expandedMaximumSize = MaximumSize;
				_expandedAutoSize = AutoSize;
				_collapsed = true;
				base.AutoSize = false;
				// Limits are cleared so the height can drop to the header height.
				base.MaximumSize = Size.Empty;
				base.MinimumSize = new Size(0, _headerHeight);
				base.Height = _headerHeight;
				_collapsedHeader.Visible = true;
				_collapsedHeader.BringToFront();
				_collapseButton.BringToFront();
			}
			else
			{
				_collapsed = false;
				base.MaximumSize = _expandedMaximumSize;
				base.MinimumSize = _expandedMinimumSize;
				base.AutoSize = _expandedAutoSize;
				// For example, a stored height of 120 with a fallback of 150 gives 150, and a
				// restored minimum height of 180 raises it to 180.
				int num = Math.Max(_expandedHeight, _settings.hiddenSettings.SectionExpandedHeightFallback);
				if (base.MinimumSize.Height > 0)
				{
					num = Math.Max(num, base.MinimumSize.Height);
				}
				base.Height = num;
				LayoutEmbeddedControls();
				_collapsedHeader.Visible = false;
				_innerControl.Visible = true;
			}
			UpdateHeaderVisuals();
		}
		finally
		{
			// Layout resumes without running. The parent relayout is posted afterwards, and the
			// finally block clears _changing even if resizing throws.
			ResumeLayout(performLayout: false);
			parent?.ResumeLayout(performLayout: false);
			_changing = false;
		}
		RequestParentLayout();
		CollapsibleSpecimenPanelsSettings collapsiblePanels = _settings.UserControlPanels.CollapsiblePanels;
		// Only user toggles are saved. A failed save is ignored, so the toggle still takes effect.
		if (persist && collapsiblePanels?.RememberState == true)
		{
			collapsiblePanels.CollapsedState[GetStateKey()] = _collapsed;
			try
			{
				AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
			}
			catch
			{
			}
		}
	}

	private void ApplyPersistedCollapseState()
	{
		CollapsibleSpecimenPanelsSettings collapsiblePanels = _settings.UserControlPanels.CollapsiblePanels;
		// Does nothing unless remembering is on and the handle exists. A missing key leaves the
		// current state, and persist false avoids writing the state back.
		if (collapsiblePanels?.RememberState != true || !base.IsHandleCreated)
		{
			return;
		}
		try
		{
			BeginInvoke((MethodInvoker)delegate
			{
				if (!base.IsDisposed && collapsiblePanels.CollapsedState.TryGetValue(GetStateKey(), out var value))
				{
					SetCollapsed(value, persist: false);
				}
			});
		}
		catch (InvalidOperationException)
		{
		}
	}

	private string GetStateKey()
	{
		// The Name comes from section.Name in the constructor. The type name is used only when
		// that name is blank.
		if (!string.IsNullOrWhiteSpace(base.Name))
		{
			return base.Name.Trim();
		}
		return _innerControl.GetType().FullName ?? _innerControl.GetType().Name;
	}

	private void SyncHeaderState()
	{
		if (_collapseButton.IsDisposed || _collapsedTitle.IsDisposed || _collapsedHeader.IsDisposed)
		{
			return;
		}
		if (!_collapsed)
		{
			LayoutEmbeddedControls();
		}
		// The header spans the full client width. For example, a 34 header with a 24-pixel button
		// puts the button at y = 5.
		_collapsedHeader.Bounds = new Rectangle(0, 0, Math.Max(1, base.ClientSize.Width), _headerHeight);
		Size standardSize = UserControlHeaderButtonStyleManager.StandardSize;
		if (_collapseButton.Size != standardSize)
		{
			_collapseButton.Size = standardSize;
		}
		_collapseButton.Location = new Point(4, Math.Max(0, (_headerHeight - standardSize.Height) / 2));
		_collapsedTitle.SendToBack();
		if (_collapsed)
		{
			_collapsedHeader.BringToFront();
		}
		_collapseButton.BringToFront();
	}

	private void LayoutEmbeddedControls()
	{
		if (_innerControl.IsDisposed)
		{
			return;
		}
		int width = Math.Max(1, base.ClientSize.Width);
		// The inner control fills the width but is never shorter than the fallback, so it can
		// extend below a shorter host.
		int num = Math.Max(Math.Max(1, base.ClientSize.Height), _settings.hiddenSettings.SectionExpandedHeightFallback);
		Rectangle rectangle = new Rectangle(0, 0, width, num);
		if (_innerControl.Bounds != rectangle)
		{
			_innerControl.Bounds = rectangle;
		}
	}

	private void UpdateHeaderVisuals()
	{
		_collapseButton.Text = (_collapsed ? "▶" : "▼");
		_collapseButton.AccessibleName = (_collapsed ? "Expand panel" : "Collapse panel");
		// The button is hidden when the collapsible-panels settings are missing or disabled.
		_collapseButton.Visible = _settings.UserControlPanels.CollapsiblePanels?.Enabled ?? false;
		_collapsedHeader.Visible = _collapsed;
		if (_collapsed)
		{
			_collapsedHeader.BringToFront();
		}
		_collapseButton.BringToFront();
		SyncHeaderState();
	}

	private static string ResolveTitle(Control specimenPanel, SectionDescriptor section)
	{
		// Title order: the best inner label's text, then the section tag, then the section name.
		Label? label = PreferredTitleLabel(specimenPanel);
		if (label != null && !string.IsNullOrWhiteSpace(label.Text))
		{
			return label.Text.Trim();
		}
		if (!string.IsNullOrWhiteSpace(section.Tag))
		{
			return section.Tag.Trim();
		}
		return section.Name;
	}

	private static Font ResolveTitleFont(Control specimenPanel)
	{
		return PreferredTitleLabel(specimenPanel)?.Font ?? specimenPanel.Font;
	}

	private static Color ResolveTitleColor(Control specimenPanel)
	{
		Color foreColor = (PreferredTitleLabel(specimenPanel)?.ForeColor ?? specimenPanel.ForeColor);
		if (!foreColor.IsEmpty)
		{
			return foreColor;
		}
		// An empty color, either unset or inherited as empty, falls back to ControlText.
		return SystemColors.ControlText;
	}

	private static Label? PreferredTitleLabel(Control specimenPanel)
	{
		Label? best = null;
		int bestScore = int.MinValue;
		FindBestTitleLabel(specimenPanel, 0, ref best, ref bestScore);
		return best;
	}

	private void RequestParentLayout()
	{
		Control parent = base.Parent;
		// Skipped when there is no live parent or no handle yet. Otherwise the parent layout is
		// posted so it runs after the current layout pass.
		if (parent == null || parent.IsDisposed || !base.IsHandleCreated)
		{
			return;
		}
		try
		{
			BeginInvoke((MethodInvoker)delegate
			{
				if (!base.IsDisposed && !parent.IsDisposed)
				{
					parent.PerformLayout();
				}
			});
		}
		catch (InvalidOperationException)
		{
		}
	}

	/// <summary>
	/// Scoring: 100 if the name contains "title" or "header", 40 if Top is 48 or less, 20 if bold,
	/// minus 3 per nesting level. A bold lblTitle at top 10 directly inside scores 160; the same
	/// label two levels down scores 154. The strict comparison keeps the first label found on a
	/// tie.
	/// </summary>
	private static void FindBestTitleLabel(Control parent, int depth, ref Label? best, ref int bestScore)
	{
		foreach (Control item in parent.Controls)
		{
			if (item is Label label && !string.IsNullOrWhiteSpace(label.Text))
			{
				int num = 0;
				string text = label.Name ?? string.Empty;
				if (text.Contains("title", StringComparison.OrdinalIgnoreCase) || text.Contains("header", StringComparison.OrdinalIgnoreCase))
				{
					num += 100;
				}
				if (label.Top <= 48)
				{
					num += 40;
				}
				if (label.Font.Bold)
				{
					num += 20;
				}
				num -= depth * 3;
				if (num > bestScore)
				{
					best = label;
					bestScore = num;
				}
			}
			// Search goes at most five levels below the starting control.
			if (depth < 5 && item.HasChildren)
			{
				FindBestTitleLabel(item, depth + 1, ref best, ref bestScore);
			}
		}
	}
}

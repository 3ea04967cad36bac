/*
 * Builds layouts for an options page out of WinForms controls: SettingRow stacks a bold title, a
 * grey wrapped description and one hosted editor control; OptionsSection and SettingSection stack
 * such rows under a header. All three lean on auto-sizing, so each container grows or shrinks to
 * fit its rows. With top docking, the control added last ends up on top, so the order in which
 * controls are added sets the visual order.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalteMex.UI.OptionsUI;

public sealed class SettingSection : GroupBox
{
	private readonly FlowLayoutPanel _rows;

	public SettingSection(string title)
	{
		Text = title;
		Dock = DockStyle.Top;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		Padding = new Padding(12);

		// Top-down flow with wrapping off keeps every row in one column, in the order AddRow is
		// called.
		_rows = new FlowLayoutPanel
		{
			Dock = DockStyle.Top,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Margin = new Padding(0),
			Padding = new Padding(0),
		};

		Controls.Add(_rows);
	}

	public void AddRow(Control row)
	{
		// Replaces any margin the caller set, leaving an 8 px gap below each row.
		row.Margin = new Padding(0, 0, 0, 8);
		_rows.Controls.Add(row);
	}
}

public sealed class SettingRow : UserControl
{
	private readonly Label _lblTitle = new();
	private readonly Label _lblDesc  = new();
	private readonly Panel _controlHost = new();

	public SettingRow()
	{
		Dock = DockStyle.Top;
		Padding = new Padding(6, 10, 6, 10);
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		_lblTitle.Dock = DockStyle.Top;
		_lblTitle.AutoSize = true;
		// Derives from the control's font as it is at construction, so a later font change on the
		// row does not restyle the title.
		_lblTitle.Font = new Font(Font, FontStyle.Bold);

		_lblDesc.Dock = DockStyle.Top;
		_lblDesc.AutoSize = true;
		_lblDesc.ForeColor = SystemColors.GrayText;
		// Height 0 leaves height unbounded, so the auto-sized label wraps at 820 px and grows
		// downward.
		_lblDesc.MaximumSize = new Size(820, 0);

		_controlHost.Dock = DockStyle.Top;
		_controlHost.AutoSize = true;
		_controlHost.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		_controlHost.Padding = new Padding(0, 6, 0, 0);

		// Added in reverse of display order: the last-added docks first, so the title sits on top,
		// then the description, then the editor.
		Controls.Add(_controlHost);
		Controls.Add(_lblDesc);
		Controls.Add(_lblTitle);
	}

	/// <summary>
	/// Hidden from the property grid and not serialized by the designer, so it is set only from
	/// code.
	/// </summary>
	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.DesignerSerializationVisibility(
		System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	public Control? Editor
	{
		// The host holds at most one control, so the first child is the editor; null when none is
		// set.
		get => _controlHost.Controls.Count > 0 ? _controlHost.Controls[0] : null;
		set
		{
			// Removes the previous editor from the host without disposing it; null just clears the
			// slot.
			_controlHost.Controls.Clear();
			if (value is not null)
			{
				value.Dock = DockStyle.Top;
				_controlHost.Controls.Add(value);
			}
		}
	}

	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.DesignerSerializationVisibility(
		System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	public string Title
	{
		get => _lblTitle.Text;
		set => _lblTitle.Text = value;
	}

	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.DesignerSerializationVisibility(
		System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	public string Description
	{
		get => _lblDesc.Text;
		set => _lblDesc.Text = value;
	}
}

public sealed class OptionsSection : UserControl
{
	private readonly Label _hdr = new();
	private readonly Panel _stack = new();

	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.DesignerSerializationVisibility(
		System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	public string Header
	{
		get => _hdr.Text;
		set => _hdr.Text = value;
	}

	public OptionsSection()
	{
		Dock = DockStyle.Top;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Padding = new Padding(0, 0, 0, 12);

		_hdr.Dock = DockStyle.Top;
		_hdr.AutoSize = true;
		_hdr.Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold);
		_hdr.Padding = new Padding(6, 8, 6, 6);

		_stack.Dock = DockStyle.Top;
		_stack.AutoSize = true;
		_stack.AutoSizeMode = AutoSizeMode.GrowAndShrink;

		// The stack is added before the header so the header docks above it.
		Controls.Add(_stack);
		Controls.Add(_hdr);
	}

	public void AddRow(SettingRow row)
	{
		row.Dock = DockStyle.Top;
		_stack.Controls.Add(row);
		// Index 0 is docked last, so the new row lands below earlier ones: after adding A then B,
		// B is at 0 and A at 1, showing A above B.
		_stack.Controls.SetChildIndex(row, 0);
	}
}

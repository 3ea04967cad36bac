/*
 * Modal dialog that edits one dropdown entry. It builds a labelled text box for each column of a
 * definition and prefills them from an existing item. On OK it writes the trimmed text into
 * ResultItem, which is a copy of the existing item or a new item with a fresh GUID id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CalteMex.UI.Dropdowns;

namespace DataQualityForms
{
	internal sealed class DropdownEntryForm : Form
	{
		public DropdownItem ResultItem { get; private set; }

		/// <summary>
		/// Keyed case-insensitively, so if two columns differ only in case, the later text box
		/// replaces the earlier one here and only that one is read and written.
		/// </summary>
		private readonly Dictionary<string, TextBox> _tbs = new(StringComparer.OrdinalIgnoreCase);

		public DropdownEntryForm(DropdownDefinition def, DropdownItem existing)
		{
			if (def == null) throw new ArgumentNullException(nameof(def));

			Text = "Edit entry";
			StartPosition = FormStartPosition.CenterParent;
			Width = 720;
			// Grows with the column count but never drops below 220: 5 columns give 120 + 170 =
			// 290, while 2 columns give 184, which is raised to 220.
			Height = Math.Max(220, 120 + (def.Columns.Count * 34));
			MinimizeBox = false;
			MaximizeBox = false;
			ShowIcon = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;

			var panel = new Panel
			{
				Dock = DockStyle.Fill,
				AutoScroll = true,
				Padding = new Padding(12)
			};

			int y = 10;
			foreach (var col in def.Columns)
			{
				var lbl = new Label
				{
					Text = col,
					Left = 10,
					Top = y + 4,
					Width = 180
				};
				var tb = new TextBox
				{
					Left = 200,
					Top = y,
					Width = 470
				};
				panel.Controls.Add(lbl);
				panel.Controls.Add(tb);
				_tbs[col] = tb;
				// Rows are 32 px apart, which stays inside the 34 px per column allowed in the
				// height formula.
				y += 32;
			}

			var bottom = new FlowLayoutPanel
			{
				Dock = DockStyle.Bottom,
				Height = 52,
				FlowDirection = FlowDirection.RightToLeft,
				Padding = new Padding(10)
			};

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

			bottom.Controls.Add(ok);
			bottom.Controls.Add(cancel);

			Controls.Add(panel);
			Controls.Add(bottom);

			AcceptButton = ok;
			CancelButton = cancel;

			if (existing != null)
			{
				foreach (var col in def.Columns)
				{
					_tbs[col].Text = existing.GetField(col);
				}
			}

			ResultItem = existing == null
				? new DropdownItem { Id = Guid.NewGuid().ToString("D"), Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) }
				: Clone(existing);

			ResultItem.EnsureId();
			// Fields are copied only when the form closes with OK; on Cancel, ResultItem keeps its
			// prefilled state without the typed text.
			FormClosing += (_, __) =>
			{
				if (DialogResult != DialogResult.OK) return;

				foreach (var col in def.Columns)
				{
					ResultItem.SetField(col, _tbs[col].Text?.Trim() ?? string.Empty);
				}

				ResultItem.EnsureId();
			};
		}

		/// <summary>
		/// Gives the copy its own case-insensitive Fields dictionary instead of sharing src.Fields;
		/// a null Fields becomes an empty dictionary.
		/// </summary>
		private static DropdownItem Clone(DropdownItem src)
		{
			var dst = new DropdownItem
			{
				Id = src.Id,
				Label = src.Label
			};

			dst.Fields = src.Fields != null
				? new Dictionary<string, string>(src.Fields, StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			dst.EnsureId();
			return dst;
		}
	}
}

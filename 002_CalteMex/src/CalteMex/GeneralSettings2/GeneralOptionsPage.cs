/*
 * Shows the given settings object in a PropertyGrid that edits that object directly. Every changed
 * property value is reported through the supplied callback, so Apply has nothing left to copy.
 */
using System;
using System.Windows.Forms;
using CalteMex.UI;

namespace CalteMex.GeneralSettings2
{
	internal sealed class GeneralOptionsPage : IOptionsPage
	{
		private readonly object _settings;
		private readonly Action _dirty;

		private readonly PropertyGrid _pg = new PropertyGrid();

		public GeneralOptionsPage(object settings, Action dirty)
		{
			_settings = settings;
			_dirty = dirty;

			_pg.SelectedObject = _settings;
			// Each property edit runs the dirty callback, so the host learns of changes as soon as
			// they are made.
			_pg.PropertyValueChanged += OnPropertyValueChanged;
		}

		public string Path => "Environment\\General";
		public string Title => "General";
		public string Description => "General application settings.";

		public Control GetControl() => _pg;

		public void Apply()
		{
			// settings object is bound directly; nothing else needed
		}

		private void OnPropertyValueChanged(object sender, PropertyValueChangedEventArgs e) => _dirty();
	}
}

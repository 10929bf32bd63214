/*
 * Wraps a property list editor as a debug method configurator whose configuration is a string
 * dictionary. Values start from the list's defaults and are overlaid by the supplied
 * configuration, and every editor change raises SettingsChanged. It reports no validation errors
 * and never fixes settings from stub errors.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.Portable.Debugging.SettingsEditors
{
	public partial class PropertyBasedDebugConfigurator : UserControl, ICustomDebugMethodConfigurator
	{
		public PropertyBasedDebugConfigurator(PropertyList propertyList, bool hasLiveVars)
		{
			InitializeComponent();
			SupportsLiveVariables = hasLiveVars;
			editor.PropertyList = propertyList;
		}

		public object Control => this;

		public bool SupportsLiveVariables { get; private set; }

		/// <summary>
		/// Returns a copy, so callers cannot alter the editor's dictionary; an unset editor
		/// dictionary yields an empty one.
		/// </summary>
		public object Configuration => new Dictionary<string, string>(editor.Dictionary ?? new Dictionary<string, string>());

		public ICustomSettingsTypeProvider TypeProvider => null;

		public event EventHandler SettingsChanged;

		public string ValidateSettings()
		{
			return null;
		}

		public void SetConfiguration(object configuration, KnownInterfaceInstance context)
		{
			var dict = editor.PropertyList?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
			foreach (var kv in (configuration as Dictionary<string, string>).EnsureNotNull())
				dict[kv.Key] = kv.Value;
			editor.Dictionary = dict;
		}

		public bool TryFixSettingsFromStubError(IGDBStubInstance stub)
		{
			return false;
		}

		private void editor_PropertyChanged(Embedded.PropertyListEditor sender, PropertyEntry entry, string newValue)
		{
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}

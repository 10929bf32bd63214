using System.Collections.Generic;
using System.Windows;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Edits the values of an embedded framework's configurable properties
	/// (EmbeddedProjectEditor.ConfigureFrameworkProperties, which keeps them as the framework's
	/// configuration list of its target): one editor a property, the values keyed by the
	/// property's full ID.
	/// </summary>
	internal partial class EditFrameworkPropertiesWindow : Window
	{
		public EditFrameworkPropertiesWindow(BSPEngine.EmbeddedFramework framework, Dictionary<string, string> values)
		{
			InitializeComponent();
			Title = "Configure " + framework;
			editor.PropertyList = framework.ConfigurableProperties;
			editor.Dictionary = values;
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		/// <summary>
		/// The edited values; null when the user cancelled.
		/// </summary>
		public static Dictionary<string, string> Run(BSPEngine.EmbeddedFramework framework, Dictionary<string, string> values)
		{
			var window = new EditFrameworkPropertiesWindow(framework, values);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				return null;
			return window.editor.Dictionary;
		}
	}
}

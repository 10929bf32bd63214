using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The project file properties that a one-way transform sets: collected by SetProperty and
	/// written into a configuration by ApplyConfiguration.
	/// </summary>
	public class ProjectContext
	{
		readonly List<KeyValuePair<ProjectPropertyKey, string>> _Properties = new List<KeyValuePair<ProjectPropertyKey, string>>();

		/// <summary>
		/// A null value sets the property to the value that turns it on.
		/// </summary>
		public void SetProperty(ProjectPropertyKey key, string value)
		{
			_Properties.Add(new KeyValuePair<ProjectPropertyKey, string>(key, value ?? key.EnabledValue));
		}

		/// <summary>
		/// Writes the properties into the configuration, and into each of otherConfigurations (null
		/// for none).
		/// </summary>
		public void ApplyConfiguration(IVCConfiguration configuration, IEnumerable<IVCConfiguration> otherConfigurations)
		{
			var configurations = new List<IVCConfiguration> { configuration };
			if (otherConfigurations != null)
				configurations.AddRange(otherConfigurations);
			foreach (var cfg in configurations)
				foreach (var property in _Properties)
					cfg.SetCustomPropertyValue(property.Key.Rule, property.Key.Name, property.Value);
		}
	}
}

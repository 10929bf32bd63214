using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Edits the components that an ESP-IDF component requires: the public (REQUIRES) and private
	/// (PRIV_REQUIRES) lists of its idf_component_register() call, out of the project's other
	/// components and the ones the lists name already.
	/// </summary>
	internal partial class ManageIDFDependenciesWindow : Window
	{
		public class ComponentEntry : ObservableBase
		{
			public string Name { get; set; }

			bool _IsPublic, _IsPrivate;

			/// <summary>
			/// A component is required either publicly or privately: checking one unchecks the
			/// other.
			/// </summary>
			public bool IsPublic
			{
				get => _IsPublic;
				set
				{
					_IsPublic = value;
					if (value)
						IsPrivate = false;
					OnPropertyChanged(nameof(IsPublic));
				}
			}

			public bool IsPrivate
			{
				get => _IsPrivate;
				set
				{
					_IsPrivate = value;
					if (value)
						IsPublic = false;
					OnPropertyChanged(nameof(IsPrivate));
				}
			}
		}

		public ComponentEntry[] Components { get; }

		ManageIDFDependenciesWindow(string componentName, ComponentEntry[] components)
		{
			Components = components;
			DataContext = this;
			InitializeComponent();
			Title = "Dependencies of " + componentName;
		}

		/// <summary>
		/// Shows the window; on OK writes the checked components into the two lists (those no
		/// longer checked are removed where they stand, new ones added at the end).
		/// </summary>
		public static void Run(string componentName, VariableModel.IRegistry publicRequires, VariableModel.IRegistry privateRequires, string[] allComponents)
		{
			var publicNames = publicRequires?.Entries.Select(e => e.Label2).Where(n => n != null).ToArray() ?? new string[0];
			var privateNames = privateRequires?.Entries.Select(e => e.Label2).Where(n => n != null).ToArray() ?? new string[0];

			var names = new List<string>();
			foreach (var name in (allComponents ?? new string[0]).Concat(publicNames).Concat(privateNames))
				if (!names.Contains(name))
					names.Add(name);

			var components = names.OrderBy(n => n, System.StringComparer.InvariantCultureIgnoreCase)
				.Select(n => new ComponentEntry { Name = n, IsPublic = publicNames.Contains(n), IsPrivate = privateNames.Contains(n) && !publicNames.Contains(n) })
				.ToArray();

			var window = new ManageIDFDependenciesWindow(componentName, components);
			if (AppHost.ShowDialog(window) != true)
				return;

			publicRequires?.Load(components.Where(c => c.IsPublic).Select(c => c.Name).ToArray());
			privateRequires?.Load(components.Where(c => c.IsPrivate).Select(c => c.Name).ToArray());
		}
	}
}

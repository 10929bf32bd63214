using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The unit test framework that a project builds with, chosen among the installed ones
	/// (AppHost.InstalledTestFrameworks), and the values of its properties: exported as the pending
	/// ProjectBuildInfo that the project subsystem configures its test framework with until the
	/// changes are applied (BspContext.CreateTestFramework).
	/// </summary>
	partial class TestFrameworkPropertyPage
	{
		public ModelImpl Model { get; }

		public TestFrameworkPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		/// <summary>
		/// Whether a project subsystem takes no test framework: the configuration asks only an
		/// ITestFrameworkSource for it (ProjectConfiguration.TestFramework), so the build subsystems
		/// leave the page out for any other.
		/// </summary>
		public static bool IsUnsupportedProjectSubsystem(object projectSubsystem)
		{
			return !(projectSubsystem is ITestFrameworkSource);
		}

		/// <summary>
		/// One choice of the list; the first one (no ID) builds without a test framework.
		/// </summary>
		public class FrameworkItem
		{
			public string ID { get; set; }
			public string Name { get; set; }
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly TestFrameworkPropertyPage _Page;
			FrameworkItem _SelectedFramework;
			string _Properties;
			bool _Changed;
			ProjectConfiguration _Context;

			public ModelImpl()
			{
				Frameworks = new[] { new FrameworkItem { Name = "(none)" } }
					.Concat(AppHost.InstalledTestFrameworks().Select(f => new FrameworkItem { ID = f.Key.ID, Name = f.Key.Name ?? f.Key.ID }))
					.ToArray();
				_SelectedFramework = Frameworks[0];
				_Page = new TestFrameworkPropertyPage(this);
			}

			public FrameworkItem[] Frameworks { get; }

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public FrameworkItem SelectedFramework
			{
				get { return _SelectedFramework; }
				set { if (_SelectedFramework == value) return; _SelectedFramework = value; OnPropertyChanged(nameof(SelectedFramework)); OnPropertyChanged(nameof(HasFramework)); _Changed = true; FireSettingsChanged(); }
			}

			public bool HasFramework => _SelectedFramework?.ID != null;

			public string Properties
			{
				get { return _Properties; }
				set { if (_Properties == value) return; _Properties = value; OnPropertyChanged(nameof(Properties)); _Changed = true; FireSettingsChanged(); }
			}

			/// <summary>
			/// Only a choice the user changed becomes pending.
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				if (!_Changed)
					return;

				var properties = new Dictionary<string, string>();
				foreach (var line in (_Properties ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					int index = line.IndexOf('=');
					if (index > 0)
						properties[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
				}

				ectx.GetPendingChangesObject<EmbeddedFrameworkChanges>().BuildInfo = new ProjectBuildInfo
				{
					TestFrameworkID = _SelectedFramework?.ID,
					TestFrameworkProperties = HasFramework ? properties : null,
				};
			}

			/// <summary>
			/// Shows the choice still pending, else the one the configuration builds with.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				string id;
				Dictionary<string, string> properties;
				var pending = (pendingChanges as EmbeddedFrameworkChanges)?.BuildInfo;
				if (pending != null)
				{
					id = pending.TestFrameworkID;
					properties = pending.TestFrameworkProperties;
				}
				else
				{
					var current = _Context?.TestFramework;
					id = current?.Definition?.ID;
					properties = current?.Properties;
				}

				_SelectedFramework = Frameworks.FirstOrDefault(f => f.ID == id) ?? Frameworks[0];
				_Properties = string.Join("\r\n", (properties ?? new Dictionary<string, string>()).Select(kv => kv.Key + "=" + kv.Value));
				_Changed = false;
				foreach (var name in new[] { nameof(SelectedFramework), nameof(HasFramework), nameof(Properties) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				_Context = newProjectContext;
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048592;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Test;
			public string Title => "Unit Tests";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var page = new ModelImpl();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}

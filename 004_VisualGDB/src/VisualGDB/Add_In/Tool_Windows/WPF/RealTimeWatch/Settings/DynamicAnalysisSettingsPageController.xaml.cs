using System;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	/// <summary>
	/// The dynamic analysis of an embedded project: whether it references the embedded profiler
	/// framework that the real-time watch and the profiler rely on. The reference goes into the
	/// project's framework set as the embedded frameworks page changes it (EmbeddedFrameworkChanges),
	/// on top of that page's pending changes.
	/// </summary>
	partial class DynamicAnalysisSettingsPageController
	{
		public const string ProfilerFrameworkID = "com.dravidor.embedded.semihosting_and_profiler";

		public ControllerImpl Controller { get; }

		public DynamicAnalysisSettingsPageController()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : ObservableBase, IComponentHost2
		{
			readonly DynamicAnalysisSettingsPageController _Page;
			EmbeddedFrameworkTool _Tool;
			bool _ReferenceProfiler;

			public ControllerImpl(DynamicAnalysisSettingsPageController page)
			{
				_Page = page;
			}

			public UIElement WPFControl => _Page;
			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public event SettingsChangedHandler SettingsChanged;

			public bool HasFrameworkTool => _Tool != null;

			public bool ReferenceProfiler
			{
				get { return _ReferenceProfiler; }
				set { if (_ReferenceProfiler == value) return; _ReferenceProfiler = value; OnPropertyChanged(nameof(ReferenceProfiler)); SettingsChanged?.Invoke(_Page, EventArgs.Empty); }
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var set = (pendingChanges as EmbeddedFrameworkChanges)?.Configuration ?? _Tool?.FrameworkSettings;
				_ReferenceProfiler = set?.IDs?.Contains(ProfilerFrameworkID) == true;
				OnPropertyChanged(nameof(ReferenceProfiler));
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				if (_Tool == null)
					return;
				var changes = ectx.GetPendingChangesObject<EmbeddedFrameworkChanges>();
				var set = changes.Configuration ?? _Tool.FrameworkSettings;
				var ids = (set?.IDs ?? new string[0]).Where(id => id != ProfilerFrameworkID).ToList();
				if (_ReferenceProfiler)
					ids.Add(ProfilerFrameworkID);
				if (ids.Count == (set?.IDs?.Length ?? 0) && _ReferenceProfiler == (set?.IDs?.Contains(ProfilerFrameworkID) == true))
					return;
				changes.Configuration = new ConfiguredFrameworkSet { IDs = ids.ToArray(), Config = set?.Config };
				_Tool.ApplyProjectConfigurationChanges(changes, null);
				ectx.InvalidateToolchainDependentSettings();
			}

			/// <summary>
			/// The frameworks are those of the configuration's build subsystem; without an embedded
			/// one the page changes nothing.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				_Tool = newProjectContext?.BuildSubsystem as EmbeddedFrameworkTool;
				OnPropertyChanged(nameof(HasFrameworkTool));
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145731;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Chart;
			public string Title => "Dynamic Analysis";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var ctrl = new DynamicAnalysisSettingsPageController().Controller;
				ctrl.TryUpdateProjectContext(newProjectContext, ctx2);
				return ctrl;
			}
		}
	}
}

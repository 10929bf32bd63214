using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The code coverage of an embedded debug session (EmbeddedDebugSubsystemSettings.CodeCoverage):
	/// whether it is collected, where the reports go (the debug subsystem's CoverageReportDirectory)
	/// and the gcov to use; the extra coverage directories stay as they are.
	/// </summary>
	partial class EmbeddedCodeCoveragePropertyPage
	{
		public ModelImpl Model { get; }

		public EmbeddedCodeCoveragePropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly EmbeddedCodeCoveragePropertyPage _Page;
			bool _Enabled;
			string _CoverageReportDirectory, _GCovExecutableOverride;

			public ModelImpl()
			{
				_Page = new EmbeddedCodeCoveragePropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public bool Enabled
			{
				get { return _Enabled; }
				set { if (_Enabled == value) return; _Enabled = value; OnPropertyChanged(nameof(Enabled)); FireSettingsChanged(); }
			}

			public string CoverageReportDirectory
			{
				get { return _CoverageReportDirectory; }
				set { if (_CoverageReportDirectory == value) return; _CoverageReportDirectory = value; OnPropertyChanged(nameof(CoverageReportDirectory)); FireSettingsChanged(); }
			}

			public string GCovExecutableOverride
			{
				get { return _GCovExecutableOverride; }
				set { if (_GCovExecutableOverride == value) return; _GCovExecutableOverride = value; OnPropertyChanged(nameof(GCovExecutableOverride)); FireSettingsChanged(); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>();
				settings.CodeCoverage = new RemoteDebugSubsystemSettings.CodeCoverageSettings
				{
					Enabled = _Enabled,
					CoverageReportDirectory = string.IsNullOrEmpty(_CoverageReportDirectory) ? null : _CoverageReportDirectory,
					GCovExecutableOverride = string.IsNullOrEmpty(_GCovExecutableOverride) ? null : _GCovExecutableOverride,
					ExtraCoverageFileDirectories = settings.CodeCoverage?.ExtraCoverageFileDirectories,
				};
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var coverage = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>().CodeCoverage;
				_Enabled = coverage?.Enabled ?? false;
				_CoverageReportDirectory = coverage?.CoverageReportDirectory;
				_GCovExecutableOverride = coverage?.GCovExecutableOverride;
				foreach (var name in new[] { nameof(Enabled), nameof(CoverageReportDirectory), nameof(GCovExecutableOverride) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145730;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.OfficeChartPie;
			public string Title => "Code Coverage";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

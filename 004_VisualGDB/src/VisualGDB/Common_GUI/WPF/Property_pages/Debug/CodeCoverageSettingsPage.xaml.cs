/*
 * Edits the gcov coverage settings of either a Linux or an embedded debug configuration through a
 * view model that creates its WPF page. ExportSettings builds one CodeCoverageSettings object and
 * stores it in whichever of the two settings types it was given, and ImportSettings reads it back
 * the same way. The extra directories are edited as text, one directory per line with its three
 * paths separated by '|'. Those lines become CoverageDirectory records on export and are turned
 * back into lines on import. Each setter raises a property-change notification and
 * SettingsChanged, while importing raises only the notifications.
 */
using System;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// The gcov coverage of a Linux or embedded debug session (RemoteDebugSubsystemSettings or
	/// EmbeddedDebugSubsystemSettings .CodeCoverage):
	/// whether it is collected, where the reports go, the gcov to use and the extra directories
	/// whose data is collected (build-time, runtime and base directory of each, one a line).
	/// </summary>
	partial class CodeCoverageSettingsPage
	{
		public ModelImpl Model { get; }

		public CodeCoverageSettingsPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly CodeCoverageSettingsPage _Page;
			bool _Enabled;
			/// <summary>
			/// _ExtraDirectories holds the whole multi-line text as the user typed it.
			/// </summary>
			string _CoverageReportDirectory, _GCovExecutableOverride, _ExtraDirectories;

			public ModelImpl()
			{
				_Page = new CodeCoverageSettingsPage(this);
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

			public string ExtraDirectories
			{
				get { return _ExtraDirectories; }
				set { if (_ExtraDirectories == value) return; _ExtraDirectories = value; OnPropertyChanged(nameof(ExtraDirectories)); FireSettingsChanged(); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				// A new object replaces the previous coverage settings entirely, so any fields
				// this page does not set are not carried over.
				var coverage = new RemoteDebugSubsystemSettings.CodeCoverageSettings
				{
					Enabled = _Enabled,
					CoverageReportDirectory = string.IsNullOrEmpty(_CoverageReportDirectory) ? null : _CoverageReportDirectory,
					GCovExecutableOverride = string.IsNullOrEmpty(_GCovExecutableOverride) ? null : _GCovExecutableOverride,
					ExtraCoverageFileDirectories = (_ExtraDirectories ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line =>
					{
						// Example: "/build/obj|/target/obj|/target" gives build "/build/obj",
						// runtime "/target/obj" and base "/target". "/build/obj" alone leaves
						// runtime and base null, and a third field that is empty after trimming
						// also leaves base null. Empty lines are skipped by the split.
						var parts = line.Split('|');
						return new RemoteDebugSubsystemSettings.CoverageDirectory
						{
							BuildTimeDirectory = parts[0].Trim(),
							RuntimeDirectory = parts.Length > 1 ? parts[1].Trim() : null,
							BaseDirectory = parts.Length > 2 && parts[2].Trim() != "" ? parts[2].Trim() : null,
						};
					}).ToArray(),
				};
				// Embedded settings are tested first; any other object is cast to
				// RemoteDebugSubsystemSettings.
				if (settingsObject is EmbeddedDebugSubsystemSettings embedded)
					embedded.CodeCoverage = coverage;
				else
					settingsObject.CastToReferenceType<RemoteDebugSubsystemSettings>().CodeCoverage = coverage;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				// Uses the same type test as export. With no coverage settings, coverage is off
				// and every text is empty.
				var coverage = settingsObject is EmbeddedDebugSubsystemSettings embedded ? embedded.CodeCoverage : settingsObject.CastToReferenceType<RemoteDebugSubsystemSettings>().CodeCoverage;
				_Enabled = coverage?.Enabled ?? false;
				_CoverageReportDirectory = coverage?.CoverageReportDirectory;
				_GCovExecutableOverride = coverage?.GCovExecutableOverride;
				// Each record becomes "build|runtime|base", and missing paths leave empty fields;
				// for example, a record with only a build directory reads "/build/obj||".
				_ExtraDirectories = string.Join("\r\n", (coverage?.ExtraCoverageFileDirectories ?? new RemoteDebugSubsystemSettings.CoverageDirectory[0]).Select(d => d.BuildTimeDirectory + "|" + d.RuntimeDirectory + "|" + d.BaseDirectory));
				// One notification per property, so each bound control rereads its value.
				foreach (var name in new[] { nameof(Enabled), nameof(CoverageReportDirectory), nameof(GCovExecutableOverride), nameof(ExtraDirectories) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Accepts every configuration and keeps nothing from it.
				return true;
			}

			void FireSettingsChanged()
			{
				// The page, not the model, is passed as the sender.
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
				// Each request gets a new model and page; the configuration and route are not
				// used.
				return new ModelImpl();
			}
		}
	}
}

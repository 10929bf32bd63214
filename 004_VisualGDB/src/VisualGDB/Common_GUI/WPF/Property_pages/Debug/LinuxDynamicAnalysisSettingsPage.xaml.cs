/*
 * Holds the Valgrind choice of a Linux debug session in a ModelImpl that the WPF page binds to
 * through its Model property. The host loads the model with ImportSettings from
 * RemoteDebugSubsystemSettings, and each setter that changes a value raises PropertyChanged and
 * SettingsChanged. ExportSettings then builds a new analyzer settings object from the fields. Stub
 * is the page descriptor, and each CreatePropertyPage call makes a fresh model together with its
 * page.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using Analysis = VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// The Valgrind analyzer that a Linux debug session runs the program under
	/// (RemoteDebugSubsystemSettings.DynamicAnalysis): none, memcheck with its leak check, helgrind,
	/// DRD or a custom tool, with extra arguments and the port that vgdb serves GDB on.
	/// </summary>
	partial class LinuxDynamicAnalysisSettingsPage
	{
		/// <summary>
		/// Set before InitializeComponent, so bindings against Model find it when the XAML loads.
		/// </summary>
		public ModelImpl Model { get; }

		public LinuxDynamicAnalysisSettingsPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			/// <summary>
			/// These strings are both the items of Analyzers and the keys that ExportSettings and
			/// ImportSettings map to settings types, so they must stay the same in all three
			/// places.
			/// </summary>
			public const string None = "None", Memcheck = "Memcheck", Helgrind = "Helgrind", DRD = "DRD", Custom = "Custom";

			readonly LinuxDynamicAnalysisSettingsPage _Page;
			string _Analyzer = None;
			MemoryLeakCheckMode _LeakCheckMode = MemoryLeakCheckMode.full;
			string _ExtraArguments;
			/// <summary>
			/// Stays 2000 until a non-null DynamicAnalysis is imported.
			/// </summary>
			int _GDBPort = 2000;

			public ModelImpl()
			{
				// The page keeps a reference back to this model, and SettingsChanged reports the
				// page as its sender.
				_Page = new LinuxDynamicAnalysisSettingsPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// A new array on each read; its order is the order the list shows.
			/// </summary>
			public string[] Analyzers => new[] { None, Memcheck, Helgrind, DRD, Custom };
			public Array LeakCheckModes => Enum.GetValues(typeof(MemoryLeakCheckMode));

			public string Analyzer
			{
				get { return _Analyzer; }
				// AnalyzerSelected and IsMemcheck are computed from _Analyzer, so they get their
				// own notifications; without them the controls that depend on them would not
				// update.
				set { if (_Analyzer == value) return; _Analyzer = value; OnPropertyChanged(nameof(Analyzer)); OnPropertyChanged(nameof(AnalyzerSelected)); OnPropertyChanged(nameof(IsMemcheck)); FireSettingsChanged(); }
			}

			public bool AnalyzerSelected => _Analyzer != None;
			public bool IsMemcheck => _Analyzer == Memcheck;

			public MemoryLeakCheckMode LeakCheckMode
			{
				get { return _LeakCheckMode; }
				set { if (_LeakCheckMode == value) return; _LeakCheckMode = value; OnPropertyChanged(nameof(LeakCheckMode)); FireSettingsChanged(); }
			}

			public string ExtraArguments
			{
				get { return _ExtraArguments; }
				set { if (_ExtraArguments == value) return; _ExtraArguments = value; OnPropertyChanged(nameof(ExtraArguments)); FireSettingsChanged(); }
			}

			public int GDBPort
			{
				get { return _GDBPort; }
				set { if (_GDBPort == value) return; _GDBPort = value; OnPropertyChanged(nameof(GDBPort)); FireSettingsChanged(); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<Analysis>();
				Analysis.ValgrindDynamicAnalysisSettings analysis;
				// Any value other than the four analyzer names, None included, gives null, which
				// clears DynamicAnalysis.
				switch (_Analyzer)
				{
					// Only memcheck carries the leak check mode.
					case Memcheck: analysis = new Analysis.MemcheckSettings { LeakCheckMode = _LeakCheckMode }; break;
					case Helgrind: analysis = new Analysis.HelgrindSettings(); break;
					case DRD: analysis = new Analysis.DRDSettings(); break;
					case Custom: analysis = new Analysis.CustomAnalyzerSettings(); break;
					default: analysis = null; break;
				}
				// With no analyzer chosen, the extra arguments and port are not exported, although
				// the model keeps them.
				if (analysis != null)
				{
					analysis.ExtraArguments = _ExtraArguments;
					analysis.GDBPort = _GDBPort;
				}
				settings.DynamicAnalysis = analysis;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var analysis = settingsObject.CastToReferenceType<Analysis>().DynamicAnalysis;
				// A null or unrecognised DynamicAnalysis maps to None.
				_Analyzer = analysis is Analysis.MemcheckSettings ? Memcheck : analysis is Analysis.HelgrindSettings ? Helgrind : analysis is Analysis.DRDSettings ? DRD : analysis is Analysis.CustomAnalyzerSettings ? Custom : None;
				// Any analyzer other than memcheck resets the mode to full.
				_LeakCheckMode = (analysis as Analysis.MemcheckSettings)?.LeakCheckMode ?? MemoryLeakCheckMode.full;
				_ExtraArguments = analysis?.ExtraArguments;
				// With no analysis, the port keeps its current value, so a fresh model shows 2000.
				if (analysis != null)
					_GDBPort = analysis.GDBPort;
				// Import writes the fields directly, bypassing the setters, so loading fires no
				// SettingsChanged; this loop refreshes every binding instead.
				foreach (var name in new[] { nameof(Analyzer), nameof(AnalyzerSelected), nameof(IsMemcheck), nameof(LeakCheckMode), nameof(ExtraArguments), nameof(GDBPort) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// The context is not stored because nothing on this page depends on the
				// configuration.
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145729;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Chart;
			public string Title => "Dynamic Analysis";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

/*
 * Edits which shared-library symbols a Linux debug session loads, together with gdb's symbol index
 * settings, through a view model that creates its WPF page. The known-library list is edited as
 * text, one library per line, with a leading '+' to load its symbols or '-' to skip them.
 * ExportSettings parses these lines into KnownLibrary records, and ImportSettings writes each
 * record back with its sign. Setters raise property-change notifications and SettingsChanged,
 * while importing raises only the notifications.
 */
using System;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// Which shared libraries' symbols a Linux debug session loads
	/// (RemoteDebugSubsystemSettings.SharedLibrarySymbols: all, or the listed ones and optionally
	/// the others) and gdb's symbol index cache (IndexDebugSymbols, SymbolIndexDirectory).
	/// </summary>
	partial class DebugSymbolsPropertyPage
	{
		public ModelImpl Model { get; }

		public DebugSymbolsPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly DebugSymbolsPropertyPage _Page;
			/// <summary>
			/// Both load flags start true, the same values ImportSettings uses when the settings
			/// carry no SharedLibrarySymbols.
			/// </summary>
			bool _LoadAllSymbols = true, _LoadSymbolsForUnknownLibraries = true, _IndexDebugSymbols;
			string _KnownLibraries, _SymbolIndexDirectory;

			public ModelImpl()
			{
				_Page = new DebugSymbolsPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public bool LoadAllSymbols
			{
				get { return _LoadAllSymbols; }
				// LoadSelectedSymbols is derived from this field, so its notification is raised
				// here too; otherwise controls bound to it would keep showing the old value.
				set { if (_LoadAllSymbols == value) return; _LoadAllSymbols = value; OnPropertyChanged(nameof(LoadAllSymbols)); OnPropertyChanged(nameof(LoadSelectedSymbols)); FireSettingsChanged(); }
			}

			/// <summary>
			/// A read-only inverse of LoadAllSymbols, with no field of its own.
			/// </summary>
			public bool LoadSelectedSymbols => !_LoadAllSymbols;

			public string KnownLibraries
			{
				get { return _KnownLibraries; }
				set { if (_KnownLibraries == value) return; _KnownLibraries = value; OnPropertyChanged(nameof(KnownLibraries)); FireSettingsChanged(); }
			}

			public bool LoadSymbolsForUnknownLibraries
			{
				get { return _LoadSymbolsForUnknownLibraries; }
				set { if (_LoadSymbolsForUnknownLibraries == value) return; _LoadSymbolsForUnknownLibraries = value; OnPropertyChanged(nameof(LoadSymbolsForUnknownLibraries)); FireSettingsChanged(); }
			}

			public bool IndexDebugSymbols
			{
				get { return _IndexDebugSymbols; }
				set { if (_IndexDebugSymbols == value) return; _IndexDebugSymbols = value; OnPropertyChanged(nameof(IndexDebugSymbols)); FireSettingsChanged(); }
			}

			public string SymbolIndexDirectory
			{
				get { return _SymbolIndexDirectory; }
				set { if (_SymbolIndexDirectory == value) return; _SymbolIndexDirectory = value; OnPropertyChanged(nameof(SymbolIndexDirectory)); FireSettingsChanged(); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<RemoteDebugSubsystemSettings>();
				// Lines are trimmed, and lines of one character or fewer are dropped. For example,
				// "-libc.so.6" gives LoadSymbols false and Name "libc.so.6", "+ libm.so" gives
				// true and "libm.so", "libfoo.so" with no sign gives true with the whole line as
				// its name, and a lone "+" is dropped.
				settings.SharedLibrarySymbols = new SharedLibrarySymbolSettings
				{
					LoadAllSymbols = _LoadAllSymbols,
					LoadSymbolsForUnknownLibraries = _LoadSymbolsForUnknownLibraries,
					KnownLibraries = (_KnownLibraries ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 1)
						.Select(line => new SharedLibrarySymbolSettings.KnownLibrary { LoadSymbols = line[0] != '-', Name = line[0] == '+' || line[0] == '-' ? line.Substring(1).Trim() : line }).ToArray(),
				};
				settings.IndexDebugSymbols = _IndexDebugSymbols;
				// An empty directory text is stored as null.
				settings.SymbolIndexDirectory = string.IsNullOrEmpty(_SymbolIndexDirectory) ? null : _SymbolIndexDirectory;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<RemoteDebugSubsystemSettings>();
				var symbols = settings.SharedLibrarySymbols;
				// Missing shared-library settings give the same true defaults as the field
				// initializers.
				_LoadAllSymbols = symbols?.LoadAllSymbols ?? true;
				_LoadSymbolsForUnknownLibraries = symbols?.LoadSymbolsForUnknownLibraries ?? true;
				// Every record gets an explicit sign, so a name typed without one comes back with
				// "+" after an export and a new import.
				_KnownLibraries = string.Join("\r\n", (symbols?.KnownLibraries ?? new SharedLibrarySymbolSettings.KnownLibrary[0]).Select(l => (l.LoadSymbols ? "+" : "-") + l.Name));
				_IndexDebugSymbols = settings.IndexDebugSymbols;
				_SymbolIndexDirectory = settings.SymbolIndexDirectory;
				// LoadSelectedSymbols is included because its value depends on the imported
				// LoadAllSymbols.
				foreach (var name in new[] { nameof(LoadAllSymbols), nameof(LoadSelectedSymbols), nameof(KnownLibraries), nameof(LoadSymbolsForUnknownLibraries), nameof(IndexDebugSymbols), nameof(SymbolIndexDirectory) })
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
			public int SortOrder => 3145731;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.SystemSearch;
			public string Title => "Debug Symbols";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Each request gets a new model and page; the configuration and route are not
				// used.
				return new ModelImpl();
			}
		}
	}
}

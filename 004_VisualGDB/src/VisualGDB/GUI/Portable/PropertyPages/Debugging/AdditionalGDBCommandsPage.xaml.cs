/*
 * Backs a property page that edits three blocks of extra GDB commands, for pre-target, post-target
 * and exit, as multi-line text. The Stub factory creates a ModelImpl, which builds its own
 * AdditionalGDBCommandsPage and hands itself in as that page's Model. ImportSettings turns each
 * stored command array into CR-LF joined text, and ExportSettings splits the text back into arrays
 * on the debug settings object. Edits made through the properties raise PropertyChanged and then
 * SettingsChanged, with the page as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using System.Linq;
using Dravidor.GUI.Portable.Converters;
using ZalmeZa;
using Dravidor.GUI.Portable;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
	partial class AdditionalGDBCommandsPage
	{
		public ModelImpl Model { get; }

		public AdditionalGDBCommandsPage(ModelImpl model)
		{
			// Model is assigned before InitializeComponent so that anything set up there can
			// already read it.
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			private readonly AdditionalGDBCommandsPage _Page;
			private string _PreTargetCommands;
			private string _PostTargetCommands;
			private string _ExitCommands;

			public ModelImpl()
			{
				// Each model creates its own page, and the page and model then refer to each
				// other.
				_Page = new AdditionalGDBCommandsPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;

			public string PreTargetCommands
			{
				get { return _PreTargetCommands; }
				// Returns early on an unchanged value, so re-entering the same text raises neither
				// PropertyChanged nor SettingsChanged; the other two setters follow the same
				// pattern.
				set { if (_PreTargetCommands == value) return; _PreTargetCommands = value; OnPropertyChanged(nameof(PreTargetCommands)); FireSettingsChanged(); }
			}

			public string PostTargetCommands
			{
				get { return _PostTargetCommands; }
				set { if (_PostTargetCommands == value) return; _PostTargetCommands = value; OnPropertyChanged(nameof(PostTargetCommands)); FireSettingsChanged(); }
			}

			public string ExitCommands
			{
				get { return _ExitCommands; }
				set { if (_ExitCommands == value) return; _ExitCommands = value; OnPropertyChanged(nameof(ExitCommands)); FireSettingsChanged(); }
			}
			public event SettingsChangedHandler SettingsChanged;

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<DebugSubsystemSettingsBase>();
				// Each text is split on CR and LF with empty entries removed, so "a\r\n\r\nb"
				// gives ["a","b"]. Blank lines vanish, whitespace-only lines stay, and a null text
				// gives an empty array.
				settings.AdditionalStartupCommands = new VisualGDBProjectHelpers.GDBStartup
				{
					GDBPreStartupCommands = PreTargetCommands?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0],
					GDBStartupCommands = PostTargetCommands?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0],
					GDBFinalizationCommands = ExitCommands?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0],
				};
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<DebugSubsystemSettingsBase>();
				// The fields are written directly rather than through the setters, so loading
				// stored settings does not raise SettingsChanged. A null array becomes empty text.
				_PreTargetCommands = string.Join("\r\n", settings.AdditionalStartupCommands.GDBPreStartupCommands ?? new string[0]);
				_PostTargetCommands = string.Join("\r\n", settings.AdditionalStartupCommands.GDBStartupCommands ?? new string[0]);
				_ExitCommands = string.Join("\r\n", settings.AdditionalStartupCommands.GDBFinalizationCommands ?? new string[0]);

				// These notifications are raised by hand because the setters were bypassed, so
				// bound controls still pick up the loaded text.
				OnPropertyChanged(nameof(PreTargetCommands));
				OnPropertyChanged(nameof(PostTargetCommands));
				OnPropertyChanged(nameof(ExitCommands));
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// This page does not use the project context, so any context is accepted.
				return true;
			}

			public void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 16785408;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Terminal;
			public string Title => "Additional GDB Commands";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// The arguments are ignored, and each call yields a fresh model with its own page.
				return new ModelImpl();
			}
		}
	}
}

using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
	/// <summary>
	/// The debug method of an embedded project (EmbeddedDebugSubsystemSettings.DebugMethod), chosen
	/// among the methods of the debug packages that support the project's device, and whether the
	/// session stops at the entry point.
	/// </summary>
	partial class EmbeddedDebugPropertyPage
	{
		public ControllerImpl Controller { get; }

		public EmbeddedDebugPropertyPage()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
			DebugMethodControl.SettingsChanged += (s, e) => Controller.FireSettingsChanged();
			DebugMethodControl.DebugMethodChanged += (s, e) => Controller.FireSettingsChanged();
		}

		public class ControllerImpl : ObservableBase, IComponentHost2
		{
			readonly EmbeddedDebugPropertyPage _Page;
			BSPEngine.LoadedBSP.ConfiguredMCU _MCU;
			bool _StepIntoEntryPoint;

			public ControllerImpl(EmbeddedDebugPropertyPage page)
			{
				_Page = page;
			}

			public UIElement WPFControl => _Page;
			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.Stretch;
			public event SettingsChangedHandler SettingsChanged;

			public bool StepIntoEntryPoint
			{
				get { return _StepIntoEntryPoint; }
				set { if (_StepIntoEntryPoint == value) return; _StepIntoEntryPoint = value; OnPropertyChanged(nameof(StepIntoEntryPoint)); FireSettingsChanged(); }
			}

			internal void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>();
				var method = _Page.DebugMethodControl.TryGetConfiguredMethod();
				// Without a selection the project keeps the method it had.
				if (method != null)
					settings.DebugMethod = method.Context;
				settings.StepIntoEntryPoint = _StepIntoEntryPoint;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>();
				_StepIntoEntryPoint = settings.StepIntoEntryPoint;
				OnPropertyChanged(nameof(StepIntoEntryPoint));
				_Page.DebugMethodControl.Initialize(_MCU, settings.DebugMethod, null, null);
			}

			/// <summary>
			/// The methods are listed for the device of the configuration's embedded project.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				_MCU = newProjectContext?.GetSubsystem<EmbeddedProject>(false)?.LoadConfiguredMcu(newProjectContext, null);
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145728;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.EmbeddedDebug;
			public string Title => "Debug settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var ctrl = new EmbeddedDebugPropertyPage().Controller;
				ctrl.TryUpdateProjectContext(newProjectContext, ctx2);
				return ctrl;
			}
		}
	}
}

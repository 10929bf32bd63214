/*
 * Backs the direct-debugging settings page, which holds the GDB launch parameters and whether
 * interruption uses CTRL+BREAK instead of CTRL+C. The page builds its ControllerImpl in its
 * constructor. The Stub factory registers path services on the page's resources before handing
 * that controller to the host. Import and export copy the two values between the controller and a
 * DirectDebugSubsystemSettingsBase object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using System.Windows.Media;
using Dravidor.GUI.Portable.Converters;
using ZalmeZa;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Basic;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
	partial class DirectDebugPropertyPage
	{
		public ControllerImpl Controller { get; }

		public DirectDebugPropertyPage()
		{
			// The controller is created before InitializeComponent, so Controller is already set
			// while the XAML loads.
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : ObservableBase, IComponentHost2
		{
			public UIElement WPFControl { get; }

			public ControllerImpl(DirectDebugPropertyPage page)
			{
				WPFControl = page;
			}

			#region Settings properties

			private bool _UseCtrlBreak;
			private VisualGDBProjectHelpers.GDBLaunchParameters _GDBLaunch;

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.Stretch;

			public bool UseCtrlBreak
			{
				get { return _UseCtrlBreak; }
				// There is no equality check, so every assignment raises PropertyChanged and
				// SettingsChanged, including one made from ImportSettings.
				set { _UseCtrlBreak = value; OnPropertyChanged(nameof(UseCtrlBreak)); SettingsChanged?.Invoke(this, EventArgs.Empty); }
			}
			public VisualGDBProjectHelpers.GDBLaunchParameters GDBLaunch
			{
				get { return _GDBLaunch; }
				// Stores the result of Clone() instead of the caller's object. A null value stays
				// null.
				set { _GDBLaunch = value?.Clone(); OnPropertyChanged(nameof(GDBLaunch)); SettingsChanged?.Invoke(this, EventArgs.Empty); }
			}
			#endregion
			public event SettingsChangedHandler SettingsChanged;

			public void ExportSettings(object settingsObject, BuildEventArgs ctx2)
			{
				var settings = settingsObject.CastToReferenceType<DirectDebugSubsystemSettingsBase>();
				// Hands over the object the controller holds, without cloning it again.
				settings.LaunchGDBSettings = GDBLaunch;
				settings.GenerateCtrlBreakInsteadOfCtrlC = UseCtrlBreak;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<DirectDebugSubsystemSettingsBase>();
				// Goes through the setters, so loading settings raises SettingsChanged for both
				// values.
				GDBLaunch = settings.LaunchGDBSettings;
				UseCtrlBreak = settings.GenerateCtrlBreakInsteadOfCtrlC;
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Passes false as the last argument, where the remote page passes true.
				newProjectContext.RegisterPathServices((WPFControl as UserControl).Resources, null, false);
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145728;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Windows6Debug;
			public string Title => "Debug settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var ctrl = new DirectDebugPropertyPage().Controller;
				// Applied before returning, so path services are in the page's resources by the
				// time the controller is handed out.
				ctrl.TryUpdateProjectContext(newProjectContext, ctx2);
				return ctrl;
			}
		}
	}
}

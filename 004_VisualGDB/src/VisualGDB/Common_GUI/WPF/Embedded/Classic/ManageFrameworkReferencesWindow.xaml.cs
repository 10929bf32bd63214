/*
 * Edits which frameworks a project target's profile references, and their properties, in a modal
 * dialog. Run hands a callback to EditProfileIfConfirmed. The callback fills the window's
 * controller with the MCU and with a framework set taken from the profile, then shows the dialog.
 * IDs and Config are copied back into the profile only when the dialog returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
    /// <summary>
    /// Interaction logic for ManageFrameworkReferencesWindow.xaml
    /// </summary>
    partial class ManageFrameworkReferencesWindow : Window
    {
        public ManageFrameworkReferencesWindow()
        {
            // Controller raises no change notice of its own, so it is set before
            // InitializeComponent, letting anything the markup reads during loading see the
            // instance.
            Controller = new ControllerImpl();
            InitializeComponent();
            CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
        }

        public ControllerImpl Controller { get; }

        public class ControllerImpl : ObservableBase
        {
            private BSPEngine.LoadedBSP.LoadedMCU _MCU;
            public BSPEngine.LoadedBSP.LoadedMCU MCU
            {
                get { return _MCU; }
                // Run assigns this after the window is built, so the notice is what refreshes
                // bound controls.
                set { _MCU = value; this.OnPropertyChanged("MCU"); }
            }

            private VisualGDB.Backend.Subsystems.Project.ConfiguredFrameworkSet _Configuration;
            public VisualGDB.Backend.Subsystems.Project.ConfiguredFrameworkSet Configuration
            {
                get { return _Configuration; }
                set { _Configuration = value; this.OnPropertyChanged("Configuration"); }
            }
        }

        public static void Run(BspCMakeProject prj, ProjectModel2.ProjectTarget bspTarget)
        {
            prj.ProjectView.EditProfileIfConfirmed(bspTarget, (profile, mcu) =>
            {
                var window = new ManageFrameworkReferencesWindow();
                // A null mcu leaves MCU null.
                window.Controller.MCU = mcu?.MCU;
                window.Controller.Configuration = new VisualGDB.Backend.Subsystems.Project.ConfiguredFrameworkSet()
                {
                    IDs = profile.ReferencedFrameworks,
                    Config = profile.FrameworkProperties,
                };
                // A null dialog result counts as cancel, so the profile stays untouched.
                if (AppHost.ShowDialog(window).GetValueOrDefault())
                {
                    profile.ReferencedFrameworks = window.Controller.Configuration.IDs;
                    profile.FrameworkProperties = window.Controller.Configuration.Config;
                    // Reports to the caller that the profile was changed.
                    return true;
                }
                else
                    return false;
            });
        }
    }
}

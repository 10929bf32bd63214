/*
 * A WPF property page for a project's embedded framework settings, with a nested controller
 * holding the bindable state the page shows. The Stub factory builds the page and passes a project
 * configuration to the controller's TryUpdateProjectContext, which stores the framework tool and
 * context. ImportSettings then reads the MCU, framework set and flags from them, and it needs that
 * context already stored because it dereferences it unchecked. ExportSettings sends the edited
 * framework set back through the tool, invalidates toolchain-dependent settings and stores the
 * troubleshooting flag.
 */
using BSPEngine;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;
using EventArgsHolder = System.EventArgs;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
    internal partial class EmbeddedFrameworksPropertyPage : UserControl
    {
        public EmbeddedFrameworksPropertyPage()
        {
            // The controller is created before InitializeComponent, so it already exists while the
            // XAML content is being built.
            Controller = new ControllerImpl(this);
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }
        public class ControllerImpl : ObservableBase, IComponentHost2
        {
            public UIElement WPFControl { get; }
            public ControllerImpl (EmbeddedFrameworksPropertyPage embeddedFrameworksPropertyPage)
            {
                WPFControl = embeddedFrameworksPropertyPage;
            }

            LoadedBSP.LoadedMCU _MCU;
            public LoadedBSP.LoadedMCU MCU
            {
                get { return _MCU; }
                set { _MCU = value; OnPropertyChanged("MCU"); }
            }

            ConfiguredFrameworkSet _Configuration;
            public ConfiguredFrameworkSet Configuration
            {
                get { return _Configuration; }
                // Besides PropertyChanged, this raises SettingsChanged, so every assignment
                // reports a settings change to the host, including the one made by ImportSettings.
                set { _Configuration = value; OnPropertyChanged("Configuration"); SettingsChanged?.Invoke(this, EventArgsHolder.Empty); }
            }

            bool _ExcludeDefaultValues;
            public bool ExcludeDefaultValues
            {
                get { return _ExcludeDefaultValues; }
                set { _ExcludeDefaultValues = value; OnPropertyChanged("ExcludeDefaultValues"); }
            }

            bool _HasGeneratedConfigurationFiles;
            public bool HasGeneratedConfigurationFiles
            {
                get { return _HasGeneratedConfigurationFiles; }
                // Only ImportSettings sets this, deriving it from the loaded BSP's frameworks.
                private set { _HasGeneratedConfigurationFiles = value; OnPropertyChanged("HasGeneratedConfigurationFiles"); }
            }

            bool _TroubleshootGeneratedConfigurationFiles;
            public bool TroubleshootGeneratedConfigurationFiles
            {
                get { return _TroubleshootGeneratedConfigurationFiles; }
                // Like Configuration, this raises SettingsChanged on every assignment, so toggling
                // it from the page marks the settings as changed.
                set { _TroubleshootGeneratedConfigurationFiles = value; OnPropertyChanged("TroubleshootGeneratedConfigurationFiles"); SettingsChanged?.Invoke(this, EventArgsHolder.Empty); }
            }

            public PropertyPageAutoSizeMode AutoSizeMode
            {
                get { return PropertyPageAutoSizeMode.Stretch; }
            }

            /// <summary>
            /// Both fields stay null until TryUpdateProjectContext succeeds, and later calls
            /// replace them.
            /// </summary>
            EmbeddedFrameworkTool _Tool;
            ProjectConfiguration _Context;

            public void ImportSettings(object settingsObject, object pendingChanges)
            {
                LoadedBSP.LoadedMCU mcu = _Tool?.ConfiguredMCU;
                // A missing BSP toolchain is filled from the project's toolchain binding; a
                // toolchain the BSP already has is kept.
                if (mcu?.BSP != null && (mcu.BSP.Toolchain == null))
                    mcu.BSP.Toolchain = _Context?.Toolchain?.ToolchainBinding;

                // Without a context this falls back to false.
                ExcludeDefaultValues = _Context?.ExcludeEntireFilesWithDefaultConfiguration ?? false;
                MCU = mcu;
                Configuration = _Tool?.FrameworkSettings;

                var settings = (_Context.Configuration.Project as EmbeddedProjectSubsystemSettings);
                TroubleshootGeneratedConfigurationFiles = (settings?.TroubleshootGeneratedConfigurationFiles) ?? false;
                // True when at least one BSP framework declares generated configuration files;
                // with no MCU, BSP or framework list it is false.
                HasGeneratedConfigurationFiles = (mcu?.BSP?.BSP?.Frameworks?.FirstOrDefault(fw => (fw.GeneratedConfigurationFiles != null))) != null;
            }

            public void ExportSettings(object settingsObject, BuildEventArgs ectx)
            {
                // The edited set travels in the pending-changes object that the tool applies, and
                // toolchain-dependent settings are invalidated afterwards.
                var changes = ectx.GetPendingChangesObject<EmbeddedFrameworkChanges>();
                changes.Configuration = this.Configuration;
                _Tool?.ApplyProjectConfigurationChanges(changes, null);

                ectx.InvalidateToolchainDependentSettings();

                // When the project settings are not embedded settings, the troubleshooting flag is
                // not stored.
                var settings = (_Context.Configuration.Project as EmbeddedProjectSubsystemSettings);
                if (settings != null)
                    settings.TroubleshootGeneratedConfigurationFiles = TroubleshootGeneratedConfigurationFiles;
            }

            public event SettingsChangedHandler SettingsChanged;

            /// <summary>
            /// Returns false and keeps the previous tool and context when the build subsystem is
            /// not an EmbeddedFrameworkTool.
            /// </summary>
            public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
            {
                var tool = newProjectContext.BuildSubsystem as EmbeddedFrameworkTool;
                if (tool == null)
                    return false;

                _Tool = tool;
                _Context = newProjectContext;
                return true;
            }
        }

        internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
        {
            public int SortOrder
            {
                get { return 1048586; }
            }

            public ProjectPropertyPageIcon Icon
            {
                get { return ProjectPropertyPageIcon.Plugin; }
            }

            public string Title
            {
                get { return "Embedded Frameworks"; }
            }

            public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
            {
                // The controller is returned even when TryUpdateProjectContext returns false, and
                // then it has no tool or context.
                var rv = new EmbeddedFrameworksPropertyPage().Controller;
                rv.TryUpdateProjectContext(newProjectContext, ctx2);
                return rv;
            }
        }
    }
}

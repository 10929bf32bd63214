/*
 * Hosts a project property page for editing source path mappings. The nested provider builds the
 * page and binds it to a project context at once. That context supplies the toolchain, whose
 * mapping ImportSettings shows next to the editable custom directories. ExportSettings writes back
 * only the custom list. Change events from the editor reach the page's subscribers as
 * SettingsChanged.
 */
using EventArgsHolder = System.EventArgs;

internal class PathMappingPropertyPage : IComponentHost2 {
    public class PathMappingPageProvider : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor {
        public int SortOrder {
            get {
                return 16777216;
            }
        }

        public VisualGDB.Backend.Subsystems.ProjectPropertyPageIcon Icon {
            get {
                return VisualGDB.Backend.Subsystems.ProjectPropertyPageIcon.PathFolder;
            }
        }
        public string Title {
            get {
                return "Path mapping";
            }
        }

        public IComponentHost2 CreatePropertyPage(ProjectConfiguration context, RouteEntry project) {
            PathMappingPropertyPage result = new PathMappingPropertyPage();
            // Runs before the page is returned so the toolchain is set before any ImportSettings;
            // the bool result is ignored.
            result.TryUpdateProjectContext(context, project);
            return result;
        }
    }

    public System.Windows.UIElement WPFControl { get { return control; } }
    private ToolchainInfo toolchain;
    private VisualGDB.GUI.Portable.Common.PathMappingEditor control;

    public VisualGDB.Backend.Subsystems.PropertyPageAutoSizeMode AutoSizeMode { get { return VisualGDB.Backend.Subsystems.PropertyPageAutoSizeMode.Stretch; } }
    public event SettingsChangedHandler SettingsChanged;

    public void ImportSettings(object _settings, object configurationKey) {
        VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase settings = SettingsCaster.Cast<VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase>(_settings);
        // With no toolchain, the editor gets a null toolchain mapping.
        control.MappingFromToolchain = toolchain?.SourceMapping;
        control.Mapping = settings.CustomSourceDirectories;
    }

    public void ExportSettings(object _settings, BuildEventArgs configurationKey) {
        VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase settings = SettingsCaster.Cast<VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase>(_settings);
        // The toolchain mapping is not copied back.
        settings.CustomSourceDirectories = control.Mapping;
    }

    public PathMappingPropertyPage() {
        control = new VisualGDB.GUI.Portable.Common.PathMappingEditor() { DataContext = this };
        // The page, not the editor, is the sender, with empty args; nothing fires without
        // subscribers.
        control.SettingsChanged += (o, args) => { if (SettingsChanged != null) SettingsChanged(this, EventArgsHolder.Empty); };
    }

    public bool TryUpdateProjectContext(ProjectConfiguration context, RouteEntry project) {
        // A null context clears the toolchain, passes a null build host and skips path-service
        // registration.
        toolchain = context?.Toolchain;
        HostSettingsPersister.ApplyToResources(control.Resources, context?.BuildHost, null);
        context?.RegisterPathServices(control.Resources, null, false);
        return true;
    }
}

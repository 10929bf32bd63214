/*
 * Adapts the project property editor to CMake projects: settings are loaded from, saved through
 * and described by the CMake model that the configuration target exposes. The constructor turns
 * off subsystem changes. The stored configuration name is cleared. Cloned configurations get
 * another instance of this class, sharing the same project context.
 */
using System;
using VisualGDB.Common_GUI.Configuration_editors;

class CMakeProjectPropertiesEditModel : ProjectPropertiesEditModel
{
    public CMakeProjectPropertiesEditModel(IProjectDescriptor descriptor, bool isClonedConfiguration, VisualGDB.Interfaces.Plugins.IProjectEditContext context, Type initialPageType = null)
    : base(descriptor, isClonedConfiguration, context, null, initialPageType)
    {
        this.isSubsystemChangeAllowed = false;
    }

    protected override void UpdateStoredConfigurationName(VisualGDB.VisualGDBProjectSettings2 settings)
    {
        settings.ConfigurationName = null;
    }

    protected override ProjectPropertiesEditModel CreateModelForClonedConfiguration(IProjectDescriptor descriptor)
    {
        // The clone is flagged as cloned and opens on the default page, since no initial page type
        // is passed.
        return new CMakeProjectPropertiesEditModel(descriptor, true, this.projectContext);
    }

    CMakeProjectModel ProjectModel
    {
        get
        {
            // Resolves the CMake model from the configuration target (the project object it
            // exposes); any other target, or none, makes every member below throw.
            var w = Configuration.Target?.GetExposedObject() as CMakeProjectModel;
            if (w == null)
                throw new Exception("Cannot create CMake property edit model for a non-CMake project");
            return w;
        }
    }

    protected override ProjectContext2 LookupSettingsFile(IProjectDescriptor descriptor)
    {
        CMakeProjectModel w = ProjectModel;
        return new ProjectContext2()
        {
            fallbackFileName = w.ProjectFilePath,
            ProjectSettings = w.ProjectSettings
        };
    }

    protected override void SaveSettingsFile(string fileName)
    {
        // The given file name is ignored; the CMake model saves its own settings.
        ProjectModel.SaveSettings();
    }

    protected override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing CollectIDELevelInfo()
    {
        // A null configuration passes a null device on to the model.
        return ProjectModel.GetPropertyEditingInfo(Configuration?.Device);
    }
}

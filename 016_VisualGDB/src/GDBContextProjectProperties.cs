/*
 * Opens project properties from the project context menu by delegating to
 * GDBProjectProperties.ExecuteForProject with the clicked project. The command is shown when Shift
 * is held, when the launch settings file exists, or when the project is detected as an Android
 * project.
 */
using System.Windows.Forms;

partial class AddIn
{
    private class GDBContextProjectProperties : ContextCommandBase
    {
        private AddIn Instance;

        public GDBContextProjectProperties(AddIn parent) : base(parent.Package, ContextCommandId.ProjectProperties)
        {
            Instance = parent;
        }

        public override void Execute(object obj)
        {
            GDBProjectProperties.ExecuteForProject(Instance, obj, null);
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;
            try
            {
                EnvDTE.Project prj = contextObj as EnvDTE.Project;
                if (prj == null)
                    return false;

                string fileName = ProjectLocator.GetLaunchSettings(prj, false, null).settingsFilePath;
                if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                    return true;

                if (ProjectKindDetector.TryGetAndroidProjectKind(prj, out ProjectStatus kind))
                    return true;
                return false;
            }
            catch
            {
                // Here an exception while checking shows the command, while the other visibility
                // checks in this document hide it.
                return true;
            }
        }
    }
}

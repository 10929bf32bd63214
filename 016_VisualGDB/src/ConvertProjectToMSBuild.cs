/*
 * Converts a project folder to the MSBuild format from the project context menu. The command is
 * shown for projects whose launch settings point at an existing .vgdbsettings file and whose
 * platform is not "VisualGDB". Holding Shift shows it regardless.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EnvDTE;

partial class AddIn
{
    private class ConvertProjectToMSBuild : ContextCommandBase
    {
        private AddIn Instance;

        public ConvertProjectToMSBuild(AddIn parent) : base(parent.Package, ContextCommandId.ConvertToMSBuild)
        {
            Instance = parent;
        }

        public override void Execute(object obj)
        {
            try
            {
                // A context object that is not a Project fails the cast, and the failure is
                // reported like any other conversion error.
                MSBuildConversion.ConvertProjectFolder(Instance.WrapProject((Project)obj, true));
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }


        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Shift forces the command visible before any project checks run.
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;
            try
            {
                Project prj = contextObj as Project;
                if (prj == null)
                    return false;

                LaunchSettings info = ProjectLocator.GetLaunchSettings(prj, false, null);
                // Projects whose platform is already "VisualGDB" are excluded.
                if (info.platform == "VisualGDB")
                    return false;
                if (!string.IsNullOrEmpty(info.settingsFilePath) &&
                      info.settingsFilePath.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase)
                    && File.Exists(info.settingsFilePath))
                    return true;

                return false;
            }
            catch
            {
                // Any failure while reading launch settings hides the command.
                return false;
            }
        }
    }
}

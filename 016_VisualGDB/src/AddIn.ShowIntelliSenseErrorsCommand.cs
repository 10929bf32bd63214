/*
 * Toggles whether the C++ language service shows IntelliSense errors. The check mark starts on and
 * flips on each run, and the new value is pushed to the language service when one is available.
 * The command is visible only when the startup project is an automation project, has an existing
 * launch settings file, or is detected as an Android project, and any exception while checking
 * hides it.
 */
using System.IO;
using EnvDTE;

partial class AddIn
{
    private class ShowIntelliSenseErrorsCommand : ContextCommandBase
    {
        private AddIn Instance;

        public ShowIntelliSenseErrorsCommand(AddIn parent) : base(parent.Package, ContextCommandId.ShowIntelliSenseErrors)
        {
            Instance = parent;
            this.Checked = true;
        }

        public override void Execute(object obj)
        {
            // The check mark flips even when no language service instance is returned, and in that
            // case nothing else changes.
            var checkedValue = Checked = !Checked;
            var languageService = Instance.Package.GetCppLanguageServiceInstance();
            if (languageService != null)
                languageService.ShowIntelliSenseErrors = checkedValue;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Visibility is judged from the startup project, not from contextObj.
            try
            {
                Project prj = ProjectLocator.GetStartupProject(Instance.Dte);
                if (prj == null)
                    return false;

                if (prj is ProjectAutomation)
                    return true;

                string fileName = ProjectLocator.GetLaunchSettings(prj, false, null).settingsFilePath;
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                    return true;

                // The detected kind is discarded, because only whether detection succeeds matters.
                if (ProjectKindDetector.TryGetAndroidProjectKind(prj, out ProjectStatus kind))
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

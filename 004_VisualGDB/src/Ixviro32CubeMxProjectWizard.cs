/*
 * Runs a two-page new-project wizard (setup page, then debug settings) whose pages copy the user's
 * choices into a shared EmbeddedWizardState through their ExportData events, and then writes the
 * project's CMakeLists.txt. The state is preset for a new ELF executable built with CMake and is
 * marked complete when the wizard finishes. The CMake file declares one BSP and one executable, or
 * one such pair per configured project subdirectory.
 */
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.Portable.Wizards.Embedded;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.WPF.Wizards.Embedded;
using VisualGDBExtensibility;

public class Ixviro32CubeMxProjectWizard : EmbeddedCMakeProjectWizardBase
{
    internal override bool? RunProjectWizard(EmbeddedWizardState state, string safeName, string directory, IProjectWizardHost host)
    {
        var page = new IXVIRO32CubeMXSetupPage(safeName, directory).Controller;

        state.FinalProjectDirectory = directory;
        state.SafeProjectName = safeName;
        page.ExportData += x => state.MCUSettings = page.MCUSettings;
        state.ProjectType = EmbeddedProjectType.NewELF;
        state.EffectiveProjectSubsystem = NewEmbeddedProjectSubsystem.CMake;
        state.AddCMakeProjectName = true;
        state.AddToConfigurations = false;

        var debugOptions = new EmbeddedDebugSettingsPage().Controller;
        // The debug page reads state.MCUSettings when it is configured, so it depends on the setup
        // page, listed first, having already exported its settings.
        debugOptions.ConfigurePage += x => debugOptions.ApplyState(state.MCUSettings.SelectedMCU, state.ProjectTemplate, null);
        debugOptions.ExportData += x => state.SelectedDebugMethod = debugOptions.SelectedDebugMethod;

        var controller = new WizardController("New IXVIRO32CubeMX Project", new WizardPageController[] { page, debugOptions }, host.GUIService, 900, 700);
        controller.WizardFinishing += (s, o) => state.Complete();
        return controller.TryRun();
    }

    protected override void WriteCMakeListsFile(string projectDir, string safeName, EmbeddedWizardState state, VisualGDB.VisualGDBProjectSettings2 settings, string suffix, CMakeProjectWriter projectWriter, EmbeddedProfile profile)
    {
        string cmakeFile = System.IO.Path.Combine(projectDir, "CMakeLists.txt");
        // The text is built in memory and written in one call at the end, replacing any existing
        // CMakeLists.txt.
        var writer = new System.IO.StringWriter();
        writer.WriteLine($"cmake_minimum_required(VERSION {AppHost.ActionRunner.Settings.CMake.MinimumVersion})");
        writer.WriteLine();
        writer.WriteLine($"project({safeName} LANGUAGES C CXX ASM)");
        writer.WriteLine();
        // A null list yields one unaliased target named safeName; a non-null list yields one
        // aliased target per entry, so an empty list yields no targets.
        if(state.MCUSettings.ConfigurableProjectSubdirectories == null)
        {
            writer.WriteLine($"find_bsp(ID {profile.BspID} SOURCE_PROJECT {state.MCUSettings.ConfigurableProjectFileName})");
            writer.WriteLine();
            writer.WriteLine($"add_bsp_based_executable(NAME {safeName}");
            writer.WriteLine($"\tGENERATE_BIN");
            writer.WriteLine($"\tGENERATE_MAP)");
            writer.WriteLine();
        }
        else
        {
            // For example, with safeName "Demo" and subdirectories "CM4" and "CM7", targets
            // Demo_CM4 and Demo_CM7 are declared using BSP aliases BSP_CM4 and BSP_CM7.
            foreach(var subdir in state.MCUSettings.ConfigurableProjectSubdirectories)
            {
                writer.WriteLine($"find_bsp(ID {profile.BspID} SOURCE_PROJECT {state.MCUSettings.ConfigurableProjectFileName} ALIAS BSP_{subdir} PROJECT_SUBDIR {subdir})");
                writer.WriteLine();
                writer.WriteLine($"add_bsp_based_executable(NAME {safeName}_{subdir} BSP_ALIAS BSP_{subdir}");
                writer.WriteLine($"\tGENERATE_BIN");
                writer.WriteLine($"\tGENERATE_MAP)");
                writer.WriteLine();
            }
        }

        System.IO.File.WriteAllText(cmakeFile, writer.ToString());
    }
}

/*
 * Lets the user add build flags to an mbed project and add or remove test folders under TESTS.
 * Each change ends by refreshing the project's flags or by recalculating the registered target
 * rules.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedProfile;
using VisualGDB.WPF.Embedded;

internal partial class MbedLibraries
{
    public void AddBuildFlags(ExtraFlags flags)
    {
        // Cached rules are invalidated before the settings change so the rule engine does not keep
        // serving the old flags.
        m_RuleCache.Invalidate();
        var buildObj = Project.Settings.Build as MbedBuildSubsystemSettings;
        if (buildObj == null)
            throw new Exception("Failed to locate mbed build settings object");

        if (buildObj.BuildFlags == null)
            buildObj.BuildFlags = new FlagsDelta();

        if (buildObj.BuildFlags.AddedFlags == null)
            buildObj.BuildFlags.AddedFlags = new Flags();

        // New flags are merged into any flags added earlier instead of replacing them.
        buildObj.BuildFlags.AddedFlags = buildObj.BuildFlags.AddedFlags.CombineWith(flags);
        Project.RefreshBuildFlags();
    }

    public void AddTest(BuildTarget target)
    {
        ThrowIfIncompatible();
        var testsFolder = Path.Combine(target?.Source?.Directory ?? Project.ProjectLocation.FullPath, "TESTS");
        string existingGroup = null;
        if (Directory.Exists(testsFolder))
        {
            var groupDir = Directory.GetDirectories(testsFolder).FirstOrDefault();
            // Only the first subdirectory of TESTS is checked, and it counts as a group only if it
            // already holds test folders; for example, TESTS/net/MbedTest1 gives the group net.
            if (groupDir != null && Directory.GetDirectories(groupDir).Length > 0)
                existingGroup = Path.GetFileName(groupDir);
        }

        var baseDir = Path.Combine(testsFolder, existingGroup ?? ".");

        var defaultName = "MbedTest";
        // Proposes the first free name from MbedTest1 to MbedTest999 in the base directory; if all
        // of them are taken, the proposal stays MbedTest.
        for (int i = 1; i < 1000; i++)
        {
            var candidate = $"MbedTest{i}";
            if (!Directory.Exists(Path.Combine(baseDir, candidate)))
            {
                defaultName = candidate;
                break;
            }
        }

        var dlg = NewMbedTestWindow.Run(defaultName, existingGroup);
        // Leaving either the test name or the group name empty cancels without creating anything.
        if (string.IsNullOrEmpty(dlg.TestName) || string.IsNullOrEmpty(dlg.GroupName))
            return;

        var newDir = Path.Combine(testsFolder, dlg.Subdir);
        Directory.CreateDirectory(newDir);

        var newFile = Path.Combine(newDir, dlg.BinaryName + ".cpp");
        var code = File.ReadAllText(ToolchainRegistry.GetComponentPath(@"ProjectTemplates\mbed\test.cpp"));
        File.WriteAllText(newFile, code.Replace("$$TESTMETHODNAME$$", dlg.TestName));


        // Registers the test name in the MbedTestGroup metadata of the target's folder.
        GetFolderMetadata(GetItemPath(target)).GetOrCreate<MbedTestGroup>().DesiredTests.Add(dlg.TestName);


        BeforeLocalSupportFilesModified();
        Project.RecalculateRegisteredTargetRules(false, null);
    }

    public void RemoveTest(TestItem test)
    {
        var testDir = test?.Entry?.Folder?.FullPath;
        if (testDir == null || !Directory.Exists(testDir))
            throw new Exception("Unable to locate the test folder");

        FileOperations.AutoDeleteEmptyFolder(testDir);
        // The folder name is stored in DeletedTests, and FilterProjectEntries hides matching
        // entries until the caches are reset.
        DeletedTests.Add(test.Entry.Folder.Name);

        BeforeLocalSupportFilesModified();
        Project.RecalculateRegisteredTargetRules(false, null);
    }
}

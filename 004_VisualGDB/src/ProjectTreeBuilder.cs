/*
 * Builds the project explorer tree of a BSP-based CMake project. Each BSP target becomes a
 * BspTargetGroup holding its framework targets; test frameworks and packages are left out. A group
 * goes into a configured virtual folder whose name matches its folder name, or else is placed at
 * the top of the item list. A library BSP can merge into the group of the project's only CMake
 * project target, when that project's BspTarget is this target. Imported SDK, toolchain and
 * simulation targets are assigned to a hidden folder. The command handler adds project-level
 * commands for converting an imported project and adding a simulation platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.CodeModel;
using VirtualProjectItemFolder = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.VirtualProjectItemFolder;

internal class ProjectTreeBuilder : ProjectItem2
{
    readonly BspCMakeProject _Project;

    public ProjectTreeBuilder(BspCMakeProject project, ProjectModel2 model) : base(project, model)
    {
        _Project = project;
    }

    protected override void FilterTargets(List<IIdentifiable> items, ProjectModel2 model, Dictionary<string, VirtualFolderObject> folders, ref ProjectModel2.CMakeConfig[] configs)
    {
        // Groups are inserted at the front in model order: the first BSP at 0, the next at 1, and
        // so on, ahead of items already in the list.
        int insertIndex = 0;
        // This folder is not added to items or folders here; it only marks targets that get no
        // visible place.
        VirtualFolderObject hiddenFolder = new VirtualFolderObject(new VirtualProjectItemFolder(), null);
        ProjectModel2.ProjectTarget[] cmakeTargets = DataExtensions.ArrayWhere(model.Targets.ToArray(), t => t.State is FrameworkKinds.CMakeProjectData);

        foreach (ProjectModel2.ProjectTarget target in model.Targets)
        {
            if (target.State is FrameworkKinds.BspData bsp)
            {
                BspTargetGroup group = new BspTargetGroup(new VirtualProjectItemFolder(), target, bsp.Frameworks.Where(IsFrameworkTarget));

                // Merging happens only with exactly one CMake project target that points back at
                // this BSP. Both sides are flagged, and the BSP target itself is placed inside its
                // group folder.
                if (bsp is FrameworkKinds.LibraryData && cmakeTargets.Length == 1)
                {
                    if (cmakeTargets[0].State is FrameworkKinds.CMakeProjectData cmakeData && cmakeData.BspTarget == target)
                    {
                        group.IsMergedWithProject = true;
                        cmakeData.HasMergedBsp = true;
                        target.VirtualFolder = group;
                    }
                }

                foreach (ProjectModel2.ProjectTarget child in group.Targets)
                    child.VirtualFolder = group;

                // folders may be null, in which case every group goes to the top level.
                if (folders != null && folders.TryGetValue(group.FolderName, out VirtualFolderObject folder))
                    folder.MatchedItems.Add(group);
                else
                    items.Insert(insertIndex++, group);
            }
            else if (target.State is FrameworkKinds.ImportedSdkData || target.State is FrameworkKinds.ToolchainData || target.State is FrameworkKinds.SimulationData)
            {
                target.VirtualFolder = hiddenFolder;
            }
        }
    }

    /// <summary>
    /// Returns true for framework targets other than test frameworks and packages, and false for
    /// non-framework targets.
    /// </summary>
    private bool IsFrameworkTarget(ProjectModel2.ProjectTarget target)
    {
        if (target.State is FrameworkKinds.FrameworkData framework)
        {
            if (framework is FrameworkKinds.TestFrameworkData)
                return false;
            if (framework is FrameworkKinds.PackageData)
                return false;
            return true;
        }
        return false;
    }

    protected override ProjectItem2.CommandHandlerBase CreateCommandHandler(CMakeProject project)
    {
        return new ProjectCommandHandler(project);
    }

    protected class ProjectCommandHandler : ProjectItem2.CommandHandlerBase
    {
        public ProjectCommandHandler(CMakeProject project) : base(project)
        {
        }

        public override bool? QueryCommandState(object command)
        {
            if (command is CommandId id)
            {
                if (id == CommandId.ConvertImportedProject)
                    return ((BspCMakeProject)Project).HasImportedProjectProfile;
                if (id == CommandId.AddSimulationPlatform)
                    return EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && !((BspCMakeProject)Project).HasWindowsConfiguration;
            }
            return base.QueryCommandState(command);
        }

        public override void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandId id)
            {
                if (id == CommandId.ConvertImportedProject)
                {
                    ((BspCMakeProject)Project).ShowBspConversionDialog();
                    return;
                }
                if (id == CommandId.AddSimulationPlatform)
                {
                    // The edition is checked again at execution time, so the command fails even if
                    // state queries were bypassed.
                    if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                        throw new NotSupportedException();
                    ((BspCMakeProject)Project).AddSimulationPlatform();
                    return;
                }
            }
            // Every other command, and every non-CommandId command, goes to the base handler.
            base.ExecuteCommand(args, command);
        }
    }
}

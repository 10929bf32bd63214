/*
 * Project-level contract that lists configurations and files and adds Makefile or MSBuild
 * configurations and platforms. It looks up files by name and manages references to other
 * projects. Object exposes the underlying project as an untyped value.
 */
using System;

namespace VisualGDB.Interfaces.Plugins
{
    public interface IVCProject
    {
        string Name { get; }
        string FullPath { get; }
        IVCConfiguration[] Configurations { get; }
        IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);
        IMSBuildConfiguration AddMSBuildConfiguration(string newName);
        IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platformName, params string[] configurationNames);
        string[] ReferencedProjectFullPaths { get; }
        object Object { get; }
        IProjectFile TryGetFileByName(string name);
        IProjectFile[] AllFileObjects { get; }
        void AddProjectReference(IVCProject newPrj);
        IProjectFolder RootPseudofolder { get; }
    }
}

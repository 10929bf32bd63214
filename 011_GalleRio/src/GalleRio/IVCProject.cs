/*
 * Declares a project contract and the edit contexts used to change it. IVCProject exposes
 * configurations, files, references and a root pseudofolder, and can add configurations and
 * project references. IProjectEditContext is disposable, so edits belong to its lifetime; it hands
 * out folder contexts, categorized into source and header folders or the root, through which files
 * and subfolders are added, removed or replaced. VirtualDirRecord merges its trees through these
 * folder contexts.
 */
using System;


namespace GalleRio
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
        IProjectFolder RootPseudofolder { get; }
        void AddProjectReference(IVCProject newPrj);
    }

    public interface IProjectEditContext : IDisposable
    {
        SourceAndHeaderFolders CategorizedFolders { get; }
        IProjectFolderEditContext RootFolder { get; }
        void AddFile(string relativePath);
        bool ContainsFileWithName(string fileName);
        string FullProjectPath { get; }

        void ReplaceFile(string oldRelativePath, string newRelativePath);

        void SetPackageInformation(ProjectPackageInformation info);

        void RequestOfflineUpdate();
    }

    public interface IProjectFolderEditContext
    {
        /// <summary>
        /// Files are added relative to the project, with an optional explicit item type and an
        /// option to exclude them from every configuration.
        /// </summary>
        void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false);
        void AddFileByFullPath(string fullPath, AdvancedFileConfiguration cfg = null);

        void RemoveFileByName(string relativePath);
        void RemoveSubfolderByName(string name);

        /// <summary>
        /// The returned context is the new folder, used for any nested additions, as MakeSubfolders
        /// does.
        /// </summary>
        IProjectFolderEditContext AddFolder(string folderName, string filter = null);

        void ReplaceContents(FlexibleFileReference[] files);
    }
}

/*
 * Contracts for editing a project's file tree. A disposable edit context exposes the root folder,
 * the categorized source and header folders and the full project path, and it takes project-wide
 * actions such as replacing a file or recording package information. Folder contexts add and
 * remove files and subfolders, and AddFolder returns a nested context so edits can go down the
 * tree.
 */
using System;
using GalleRio;

namespace VisualGDB.Interfaces.Plugins
{
    public interface IProjectFolderEditContext
    {
        void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false);
        void AddFileByFullPath(string fullPath, AdvancedFileConfiguration cfg = null);
        IProjectFolderEditContext AddFolder(string folderName, string filter = null);
        void RemoveFileByName(string relativePath);
        void RemoveSubfolderByName(string name);
        void ReplaceContents(FlexibleFileReference[] files);
    }

    public interface IProjectEditContext : IDisposable
    {
        SourceAndHeaderFolders CategorizedFolders { get; }
        IProjectFolderEditContext RootFolder { get; }
        string FullProjectPath { get; }

        void AddFile(string relativePath);
        bool ContainsFileWithName(string fileName);
        void ReplaceFile(string oldRelativePath, string newRelativePath);

        void SetPackageInformation(ProjectPackageInformation info);
        void RequestOfflineUpdate();
    }

    /// <summary>
    /// Plain string fields grouping the toolchain and BSP identity passed to SetPackageInformation.
    /// </summary>
    public struct ProjectPackageInformation
    {
        public string ToolchainID;
        public string ToolchainVersion;
        public string BSP_ID;
        public string BSP_VERSION;
        public string InPlaceBSPSubdir;
        public string RelativeBSPPath;
    }
}

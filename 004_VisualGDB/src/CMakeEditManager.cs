using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ProjectTarget = ProjectModel2.ProjectTarget;

internal partial class CMakeEditManager
{
    /// <summary>
    /// What a target is resolved for before it is read or edited (PrepareTarget lets a project
    /// kind adjust the target first, for one: ESP-IDF's components).
    /// </summary>
    public enum ResolveMode
    {
        Resolve,
        ReadName,
        ReadPath,
        ReadSources,
        ReadRewriteContext,
        AddSources,
        Edit,
        EditDeclaration,
        EditProperties,
        EditReferences,
        EditSourceGroups,
        Remove,
    }

    /// <summary>
    /// How GetOrCreateTargetRecord treats the target's editable properties: SkipLoad leaves them
    /// unread when they are missing or out of date.
    /// </summary>
    [Flags]
    public enum UpdateFlags
    {
        None = 0,
        SkipLoad = 1,
    }

    /// <summary>
    /// The properties of a target's definition that list the targets it references (its
    /// definition's ReferenceProperties); the default value when the definition names none.
    /// </summary>
    public struct BuildTargetInfo2
    {
        public ProjectTarget Target;
        public VariableModel.IRegistry[] Properties;
    }

    /// <summary>
    /// How LinkTargetReference links a new target: without asking before a CMakeLists.txt is
    /// created or referenced (NoConfirmation), and opening the first file it created (OpenFile).
    /// </summary>
    [Flags]
    public enum LinkOptions
    {
        Default = 0,
        NoConfirmation = 1,
        OpenFile = 2,
    }

    public abstract partial class SourceOperation
    {
        /// <summary>
        /// The target the files are moved out of and the one they are moved into.
        /// </summary>
        public ProjectTarget SourceTarget;
        public ProjectTarget DestinationTarget;

        protected SourceOperation(ProjectTarget sourceTarget, ProjectTarget destinationTarget)
        {
            SourceTarget = sourceTarget;
            DestinationTarget = destinationTarget;
        }

        public abstract SourceMapping[] GetSourceMappings();

        internal abstract Action PrepareOperation(BrowseSettings sourceDirectory, BrowseSettings destinationDirectory);

        public partial class FolderMoveOperation : SourceOperation
        {
            /// <summary>
            /// The folder (relative to the source target's directory) and where it goes (relative
            /// to the destination's); with MoveFiles, the files are moved one by one into an
            /// existing folder instead of moving the folder.
            /// </summary>
            public readonly string SourceDirectory;
            public readonly string DestinationDirectory;
            public bool MoveFiles;

            public FolderMoveOperation(ProjectTarget sourceTarget, ProjectTarget destinationTarget, string sourceDirectory, string destinationDirectory)
                : base(sourceTarget, destinationTarget)
            {
                SourceDirectory = sourceDirectory;
                DestinationDirectory = destinationDirectory;
            }

            /// <summary>
            /// Checks for conflicts first and returns the move action to run later. Moving single
            /// files fails if any target file exists; moving the whole directory fails if the
            /// destination directory exists.
            /// </summary>
            internal override Action PrepareOperation(BrowseSettings sourceDirectory, BrowseSettings destinationDirectory)
            {
                string sourceDir = Path.Combine(sourceDirectory.LocalPath, SourceDirectory);
                string destinationDir = Path.Combine(destinationDirectory.LocalPath, DestinationDirectory);
                if (!Directory.Exists(sourceDir))
                    throw new Exception(sourceDir + " does not exist");

                if (MoveFiles)
                {
                    string[] files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        string relativePath = PathUtil.GetRelativePath(sourceDir, file, PathUtil.PathSemanticsOptions.Windows, PathSemanticsFlags.Default);
                        string targetPath = Path.Combine(destinationDir, relativePath);
                        // A file that maps onto itself is not treated as a conflict.
                        if (!NativePath.IsSamePath(file, targetPath) && File.Exists(targetPath))
                            throw new Exception(targetPath + " already exists");
                    }

                    return delegate
                    {
                        foreach (string file in files)
                        {
                            string relativePath = PathUtil.GetRelativePath(sourceDir, file, PathUtil.PathSemanticsOptions.Windows, PathSemanticsFlags.Default);
                            string targetPath = Path.Combine(destinationDir, relativePath);
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            File.Move(file, targetPath);
                        }

                        // The source tree is removed only when no files are left in it.
                        if (Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories).Length == 0)
                            Directory.Delete(sourceDir, true);
                    };
                }

                if (Directory.Exists(destinationDir))
                    throw new Exception(destinationDir + " already exists");

                return delegate
                {
                    // Only the parent is created, because Directory.Move requires that the
                    // destination does not yet exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationDir));
                    Directory.Move(sourceDir, destinationDir);
                };
            }

            /// <summary>
            /// Maps each source under the directory prefix to the same relative path under the
            /// destination. For "src/a/x.c", moving "src" to "lib" gives "lib/a/x.c". Throws when
            /// nothing matches.
            /// </summary>
            public override SourceMapping[] GetSourceMappings()
            {
                string sourcePrefix = SourceDirectory + "/";
                string destinationPrefix = DestinationDirectory + "/";
                ProjectModel2.BuildConfig.CMakeSourceFile[] files = SourceTarget.ActiveSourceFiles.Where(x => x.File.Path.StartsWith(sourcePrefix)).ToArray();
                if (files.Length == 0)
                    throw new Exception("Could not find any source files under " + sourcePrefix);

                return files.ArraySelect(x => new SourceMapping(x, destinationPrefix + x.File.Path.Substring(sourcePrefix.Length)));
            }
        }

        public partial class FileCopyOperation : SourceOperation
        {
            /// <summary>
            /// The files and the folder (relative to the destination target's directory) they go to.
            /// </summary>
            public readonly List<ProjectModel2.BuildConfig.CMakeSourceFile> Files;
            public readonly string DestinationPrefix;

            public FileCopyOperation(ProjectTarget sourceTarget, ProjectTarget destinationTarget, List<ProjectModel2.BuildConfig.CMakeSourceFile> files, string destinationPrefix)
                : base(sourceTarget, destinationTarget)
            {
                Files = files;
                DestinationPrefix = destinationPrefix;
            }

            public override SourceMapping[] GetSourceMappings()
            {
                return Files.ArraySelect(CreateMapping);
            }

            internal override Action PrepareOperation(BrowseSettings sourceDirectory, BrowseSettings destinationDirectory)
            {
                foreach (ProjectModel2.BuildConfig.CMakeSourceFile file in Files)
                {
                    if (!File.Exists(file.File.FullPath))
                        throw new Exception(file.File.FullPath + " does not exist");

                    // Only the file name is kept, so subdirectories are flattened under
                    // DestinationPrefix.
                    BrowseSettings targetPath = destinationDirectory.GetChild(DestinationPrefix + file.File.FileName);
                    if (!NativePath.IsSamePath(targetPath.LocalPath, file.File.FullPath) && File.Exists(targetPath.LocalPath))
                        throw new Exception(targetPath.LocalPath + " already exists");
                }

                return delegate
                {
                    foreach (ProjectModel2.BuildConfig.CMakeSourceFile file in Files)
                    {
                        BrowseSettings targetPath = destinationDirectory.GetChild(DestinationPrefix + file.File.FileName);
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath.LocalPath));
                        if (!NativePath.IsSamePath(targetPath.LocalPath, file.File.FullPath))
                            File.Move(file.File.FullPath, targetPath.LocalPath);
                    }
                };
            }

            private SourceMapping CreateMapping(ProjectModel2.BuildConfig.CMakeSourceFile file)
            {
                return new SourceMapping(file, DestinationPrefix + file.File.FileName);
            }
        }
    }
}

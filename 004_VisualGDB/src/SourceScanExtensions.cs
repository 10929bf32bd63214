/// <summary>
/// Scans a directory tree for every *.d dependency file and treats each token that does not end in
/// a colon as a source path. Each path is mapped from GDB form to a local path, and a relative
/// result is rooted at the project directory. The file is added to the builder, and the file and
/// its folder are recorded in case-insensitive sets. When addDirectories is set, each recorded
/// folder is registered as a source directory at the end.
/// </summary>
static class SourceScanExtensions
{
 public static void LoadSourceFiles(this DependencyDatabaseBuilder project, string directory, PathSegments segments, out System.Collections.Generic.HashSet<string> directories, out System.Collections.Generic.HashSet<string> files, bool addDirectories = false)
 {
 directories = new System.Collections.Generic.HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
 files = new System.Collections.Generic.HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
 string baseDirectory = segments.ProjectDirectory;
 foreach (var dependencyFile in System.IO.Directory.GetFiles(directory, "*.d", System.IO.SearchOption.AllDirectories))
 {
 foreach (var token in TokenFileReader.ReadTokens(dependencyFile))
 {
 if (!token.EndsWith(":"))
 {
 var localPath = segments.Configuration.Project.CustomSourceDirectories.GDBSourcePathToLocalSourcePath(token, segments.BuildEnv, false, false);
 if (!System.IO.Path.IsPathRooted(localPath))
 localPath = System.IO.Path.Combine(baseDirectory, localPath);
 project.AddFile(localPath, false);
 directories.Add(System.IO.Path.GetDirectoryName(localPath));
 files.Add(localPath);
 }
 }
 }
 if (addDirectories)
 {
 foreach (var sourceDirectory in directories)
 project.AddSourceDirectory(sourceDirectory);
 }
 }
}

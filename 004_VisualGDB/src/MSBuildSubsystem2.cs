/*
 * Builds and cleans a project by running msbuild.exe on this computer, and runs a locally
 * generated makefile on the project's build machine. RunMSBuild adds the platform and
 * configuration properties to the project path and waits for the exit code. RunRemoteMakefile maps
 * the makefile to its remote path and compares MD5 checksums, uploading the file only when no
 * remote checksum matches. It then runs make or ninja in the mapped working directory.
 * CleanRemoteDirectory deletes the remote makefile's directory and, when it lies outside that
 * directory, the IDE's target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;

class MSBuildSubsystem2 : BuildActionBase, IBuildSubsystemSupport, IDisposable
{
    /// <summary>
    /// Supplies the platform name, project file, make command, job count, remote environment and
    /// root flag read by the methods below.
    /// </summary>
    MSBuildSubsystemSettings settings;
    public MSBuildSubsystem2(PathSegments context, MSBuildSubsystemSettings settings)
      : base(context)
    {
      this.settings = settings;
    }

    /// <summary>
    /// The project's build machine: a Linux project's build host; a host that is not set is this
    /// computer.
    /// </summary>
    LinuxProjectSubsystemSettings RemoteProject => currentEnvironment.Configuration.Project as LinuxProjectSubsystemSettings;

    /// <summary>
    /// Each access asks currentEnvironment for a runner again, so the remote methods read it once
    /// into a local and send every command through that one runner.
    /// </summary>
    CommandRunner2 BuildMachine => currentEnvironment.GetCommandRunner(RemoteProject?.BuildHost, false);

    protected virtual void ConfigureCommand(CommandLineAction action, bool flag)
    {
    }
    
    /// <summary>
    /// Blocks until MSBuild exits and returns true only for exit code 0; any exception while
    /// starting is reported as an error and yields false. Example arguments:
    /// "&lt;dir&gt;\app.vcxproj /property:Platform=VisualGDB /property:Configuration=Debug
    /// /t:clean".
    /// </summary>
    bool RunMSBuild(bool clean)
    {
      string PlatformName = this.settings.PlatformName ?? "VisualGDB";
      try
      {
        string Arguments = "";
        // Without /t:clean MSBuild runs the project's default targets.
        if (clean)
          Arguments = " /t:clean";
        System.Diagnostics.ProcessStartInfo StartInfo = new System.Diagnostics.ProcessStartInfo();
        StartInfo.FileName = "msbuild.exe";
        StartInfo.Arguments = System.IO.Path.Combine(currentEnvironment.ProjectDirectory, this.settings.ProjectFile) + " /property:Platform=" + PlatformName + " /property:Configuration=" + currentEnvironment.ProjectSettings.ConfigurationName + Arguments;
        // The executable is started directly rather than through the shell.
        StartInfo.UseShellExecute = false;
        System.Diagnostics.Process process = System.Diagnostics.Process.Start(StartInfo);
        if (Diagnostics4.VerboseLogging)
           this.currentEnvironment.ReportLine(process.StartInfo.FileName + " " + process.StartInfo.Arguments, ZalmeZa.Building.OutputLineType.Raw);
        // ExitCode can be read only after the process has exited, so this wait must come first.
        process.WaitForExit();
        return process.ExitCode == 0;
      }
      catch (Exception e)
      {
        currentEnvironment.ReportLine("Failed to start MSBuild.exe: " + e.Message + ". Ensure that MSBuild is in your PATH.", ZalmeZa.Building.OutputLineType.Error);
        return false;
      }
    }

    /// <summary>
    /// A project without a Linux build host only gets a warning and returns true, so the build
    /// still counts as successful.
    /// </summary>
    public bool RunRemoteMakefile(string makeFileName, string baseDirectory, string generator)
    {
      if (RemoteProject == null)
      {
        this.currentEnvironment.ReportLine("Trying to perform remote build on a non-remote VisualGDB Project. Please disable the 'Remote Build' setting in VS Project Properties.", OutputLineType.Warning);
        return true;
      }
      // A relative name is resolved against baseDirectory, so "Makefile" with base "C:\proj"
      // becomes "C:\proj\Makefile".
      if (!System.IO.Path.IsPathRooted(makeFileName))
        makeFileName = System.IO.Path.Combine(baseDirectory, makeFileName);
      if (string.IsNullOrEmpty(makeFileName) || !System.IO.File.Exists(makeFileName))
        throw new Exception("Generated makefile (" + makeFileName + ") does not exist. Please check your Visual Studio Project Properties.");
      // A null result means no path mapping covers the makefile.
      string RemoteMakeFile = RemoteProject.CustomSourceDirectories.LocalSourcePathToGDBSourcePath(makeFileName, this.currentEnvironment.BuildEnv, true);
      if (RemoteMakeFile == null)
        throw new Exception("No remote path corresponds to " + makeFileName + ". Please check your source file transfer settings and path mapping settings.");
      CommandRunner2 runner = BuildMachine;
      runner.RunCommand("mkdir", "-p \"" + PathUtil2.ParentDirectory(RemoteMakeFile) + "\"", null, null, -1, CommandFlags.None, null);
      // md5sum prints the hex digest first on each line, so a prefix match against the local
      // digest shows that the remote copy is identical. If the remote file is missing, no line
      // matches and the file is uploaded.
      CommandResult2 T = runner.RunCommand("md5sum", "\"" + RemoteMakeFile + "\"", null, null, -1, CommandFlags.None, null);
      List<string> CheckSums = T.OutputLines;
      bool exists = false;
      if (CheckSums != null)
      {
        var hashAlgorithm = MD5.Create();
        byte[] ContentBytes = File.ReadAllBytes(makeFileName);
        // Each byte becomes two lowercase hex digits, the same form md5sum uses; the comparison
        // below also ignores case.
        string LocalCheckSum = string.Join("", hashAlgorithm.ComputeHash(ContentBytes, 0, ContentBytes.Length).Select(b => string.Format("{0:x2}", b)).ToArray());
        foreach (string Remote in CheckSums)
          if (Remote.StartsWith(LocalCheckSum, StringComparison.InvariantCultureIgnoreCase))
          {
            exists = true;
            break;
          }
      }
      if (!exists)
      {
        runner.RunCommand("mkdir", "-p \"" + PathUtil2.ParentDirectory(RemoteMakeFile) + "\"", null, null, -1, CommandFlags.None, null);
        Diagnostics2.Log.Info("Uploading generated " + makeFileName + " to " + RemoteMakeFile + "...");
        // Upload progress lines go to the build output, and a failed upload stops the build with
        // an exception.
        if (!runner.UploadFile(RemoteMakeFile, makeFileName, new OutputLineHandler(this.currentEnvironment.ReportLine)))
          throw new Exception("Failed to upload " + makeFileName + " to " + RemoteMakeFile);
      }
      {
        string wd = RemoteProject.CustomSourceDirectories.LocalSourcePathToGDBSourcePath(baseDirectory, this.currentEnvironment.BuildEnv, true);
        if (string.IsNullOrEmpty(wd))
            throw new Exception("No remote path corresponds to " + baseDirectory + ". Please check your source file transfer settings and path mapping settings.");
        // The makefile path is given relative to the working directory with forward slashes, so
        // "build\Makefile" becomes "build/Makefile".
        string makeFileRelative = NativePath.GetRelativePath2(baseDirectory, makeFileName, false);
        makeFileRelative = makeFileRelative.Replace('\\', '/');
        {
            // A null generator gives false through ?. and selects make; "Ninja" matches in any
            // case.
            bool CMake = generator?.ToLower() == "ninja";

            // The MakeCommand setting, when set, replaces both default tool names.
            CommandLineAction action = new CommandLineAction()
            {
                Command = this.settings.MakeCommand ?? (CMake ? "ninja" : "make"),
                Arguments = "-f \"" + makeFileRelative + "\"",
                WorkingDirectory = wd,
                Environment = this.settings.RemoteBuildEnvironment,
                RemoteHost = RemoteHostSettings.BuildMachineShortcut
            };
            // Jobs are added only above one, so a count of 4 appends " -j4".
            if (this.settings.ParallelJobCount > 1)
                action.Arguments = action.Arguments + " -j" + this.settings.ParallelJobCount.ToString();
            // Ninja takes -v, while make receives VERBOSE=1 as a variable.
            if (Diagnostics4.VerboseLogging)
                action.Arguments += CMake ? " -v" : " VERBOSE=1";
            // --no-print-directory is a make option, so it is never passed to ninja.
            if (this.settings.SuppressDirectoryChangeMessages && !CMake)
                action.Arguments += " --no-print-directory";
            // The tool's result becomes the build result, and BuildAsRoot runs it with the AsRoot
            // flag.
            return ProjectBuilder.RunTool(currentEnvironment, runner, action, this.settings.BuildAsRoot ? CommandFlags.AsRoot : CommandFlags.None);
        }
      }
        
    }

    /// <summary>
    /// Without a Linux project the mapping is null, so RemoteMakeFile is null and the method throws
    /// before deleting anything.
    /// </summary>
    public bool CleanRemoteDirectory(string makeFileName, string baseDirectory)
    {
      if (!System.IO.Path.IsPathRooted(makeFileName))
        makeFileName = System.IO.Path.Combine(baseDirectory, makeFileName);
      var mapping = RemoteProject?.CustomSourceDirectories;
      string RemoteMakeFile = mapping?.LocalSourcePathToGDBSourcePath(makeFileName, this.currentEnvironment.BuildEnv, true);
      if (RemoteMakeFile == null)
        throw new Exception("No remote path corresponds to " + makeFileName + ". Please check your source file transfer settings and path mapping settings.");
      // The remote copy of the target that the IDE selected.
      string RemotePath = mapping.LocalSourcePathToGDBSourcePath(this.currentEnvironment.IdeInfo?.TargetPath, this.currentEnvironment.BuildEnv, true);
      string RemoteDir = PathUtil2.ParentDirectory(RemoteMakeFile);
      CommandRunner2 runner = BuildMachine;
      ProjectBuilder.RunTool(this.currentEnvironment, runner, new CommandLineAction() { Command = "rm", Arguments = "-rf \"" + RemoteDir + "\"", RemoteHost = RemoteHostSettings.BuildMachineShortcut }, CommandFlags.None);
      // The target is removed separately only when it lies outside RemoteDir, which the rm -rf
      // above already deleted. A null target makes the comparison false, so nothing extra is removed.
      if (RemotePath?.StartsWith(RemoteDir + "/") == false)
        ProjectBuilder.RunTool(this.currentEnvironment, runner, new CommandLineAction() { Command = "rm", Arguments = "-f \"" + RemotePath + "\"", RemoteHost = RemoteHostSettings.BuildMachineShortcut }, CommandFlags.None);
      // The results of the rm commands are not checked, so cleaning reports success once they have
      // run.
      return true;
    }

    public virtual bool Build(bool rebuild, EventWaitHandle cancelEvent)
    {
      // Runs the default targets, so a build and a rebuild run the same MSBuild command.
      return this.RunMSBuild(false);
    }

    public virtual bool Clean(EventWaitHandle cancelEvent)
    {
      // Runs the same command as Build with /t:clean appended.
      return this.RunMSBuild(true);
    }
    
    public void Dispose()
    {
    }

    public IMakeFileUpdater CreateMakeFileUpdater(string path)
    {
      return null;
    }


    public bool ShouldUpdateSources { get { return true; } }

}

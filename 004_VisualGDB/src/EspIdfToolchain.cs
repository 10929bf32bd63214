/*
 * Holds the settings of one ESP-IDF checkout and turns them into command lines for an MSYS/MinGW
 * bash. CreateShellCommand wraps a bash command in exports of the SDK path variable and build
 * flags, then changes to the project directory. AddArtifacts reuses it only to publish the
 * resulting environment records. LaunchShell opens an interactive terminal instead, and
 * BuildMakeArguments builds the make variables for the build directory, sdkconfig file and
 * verbosity.
 */
using ZalmeZa.Commands;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System;
using System.IO;
using VisualGDBExtensibility;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;
using System.Xml.Serialization;
using GardaTec.Terminal;
using MeldeTia.Tools;

internal struct EspIdfToolchain
{
    public string InstallPath;
    public IDFCheckoutDatabase.SDKType SdkType;
    public string SdkPathValue;
    public string ProjectDir;
    public string SdkConfigName;
    public string BuildDirName;
    public bool VerboseBuild;
    public string ExtraMakeArgs;
    public string[] ExtraPaths;

    /// <summary>
    /// ESP-ADF SDKs export their path as ADF_PATH; every other SDK type uses IDF_PATH.
    /// </summary>
    private string IDF_PATH_VARIABLE => (SdkType == IDFCheckoutDatabase.SDKType.ESPADF) ? "ADF_PATH" : "IDF_PATH";

    public CommandLineAction CreateShellCommand(string bashCommand)
    {
        const string bashPath = "bin\\bash.exe";
        string bashSetupPath = Path.Combine(InstallPath, bashPath);
        string extraCommands = "";

        ModifiedEnvirionment mv = null;

        // When bin\bash.exe is missing, bash is expected under usr\bin; only in that layout are
        // ExtraPaths added to PATH and MSYSTEM set to MINGW32.
        if (!File.Exists(bashSetupPath))
        {
            bashSetupPath = Path.Combine(InstallPath, "usr\\" + bashPath);
            if (ExtraPaths != null)
            {
                // Only relative entries without a colon are kept, each turned into a rooted POSIX
                // path, so "opt\xtensa\bin" becomes "/opt/xtensa/bin" while "C:\tools" is dropped;
                // the ':' join gives a bash PATH list.
                string strPaths = string.Join(":", ExtraPaths.Where(p => !NativePath.IsRootedSafe(p) && !p.Contains(":")).Select(p => "/" + p.Replace('\\', '/')));
                extraCommands = " && export PATH=" + strPaths + ":$PATH";
            }
            mv = new ModifiedEnvirionment();
            mv.Records.Add(new ModifiedEnvirionment.Record("MSYSTEM", "MINGW32"));
        }

        // mv is still null in the bin\bash.exe layout; it is passed by ref so the call can replace
        // it.
        CygwinPathFixer.RemoveCygwinFromPath(ref mv);

        // Exports come before the cd, and the caller's command runs last inside ProjectDir.
        // PYTHONHOME is unexported so bash's child processes do not inherit it.
        string strCommands = "export " + IDF_PATH_VARIABLE + "=" + SdkPathValue + " && export BATCH_BUILD=1" + extraCommands + " && export -n PYTHONHOME && export LANG=en_US && cd " + ProjectDir + " && " + bashCommand;
        // The whole chain is wrapped in double quotes so bash receives it as the single argument
        // to -c in a login shell.
        return new CommandLineAction() { Command = bashSetupPath, Arguments = "--login -c \"" + strCommands + "\"", Environment = mv };
    }

    public void LaunchShell(string dir)
    {
        // A null dir falls back to ProjectDir.
        string strCommands = "export " + IDF_PATH_VARIABLE + "=" + SdkPathValue + " && cd " + (dir != null ? dir : ProjectDir);
        CommandLineAction bash;
        // mintty is tried first, then MinGW32.exe; otherwise this throws. The trailing "&& bash"
        // leaves an interactive shell open after setup.
        if (File.Exists(Path.Combine(InstallPath, "bin\\mintty.exe")))
            bash = new CommandLineAction()
            {
                Command = Path.Combine(InstallPath, "bin\\mintty.exe"),
                Arguments = "-e bash --login -i -c \"" + strCommands + " && bash\"",
            };
        else if (File.Exists(Path.Combine(InstallPath, "MinGW32.exe")))
            bash = new CommandLineAction()
            {
                Command = Path.Combine(InstallPath, "MinGW32"),
                Arguments = "bash --login -i -c \"" + strCommands + " && bash\"",
            };
        else
            throw new Exception("Don't know how to launch ESP-IDF shell in this toolchain");
        // The terminal is started without waiting for it to exit.
        Process.Start(bash.Command, bash.Arguments);
    }

    public string BuildMakeArguments(string buildTreePathOverride = null, string sdkConfigPathOverride = null)
    {
        // Each override replaces the whole path. With ProjectDir "/p", BuildDirName "build",
        // SdkConfigName "sdkconfig", VerboseBuild false and empty ExtraMakeArgs, the result is
        // "BUILD_DIR_BASE='/p/build' SDKCONFIG='/p/sdkconfig' V=0", because TrimEnd removes the
        // trailing space.
        string make = ProjectDir + "/" + BuildDirName;
        string sdkconfig = ProjectDir + "/" + SdkConfigName;
        if (buildTreePathOverride != null)
            make = buildTreePathOverride;
        if (sdkConfigPathOverride != null)
            sdkconfig = sdkConfigPathOverride;
        return ("BUILD_DIR_BASE='" + make + "' SDKCONFIG='" + sdkconfig + "' V=" + (VerboseBuild ? 1 : 0) + " " + ExtraMakeArgs).TrimEnd();
    }

    public ProjectBuildBase.BuildResult GetPathEntry()
    {
        // Both directories are joined with ';' into one entry.
        return new ProjectBuildBase.BuildResult() { PathEntry = InstallPath + ";" + SdkPathValue };
    }

    public void AddArtifacts(List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> envs)
    {
        // "make" is never run here; the command is built only for its environment, and Records is
        // null when no environment was produced.
        CommandLineAction bash = CreateShellCommand("make");
        envs.Add(new ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon()
        {
            Name = "ESP-IDF env",
            Icon = ProjectLevelSmartTerminalContext.BuildArtifactIcon.Build,
            Records = bash.Environment?.Records
        });
    }
}

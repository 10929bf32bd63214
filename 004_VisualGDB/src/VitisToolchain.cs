/*
 * Describes a Vitis installation found on disk and provides what is needed to run its tools. The
 * constructor checks the directory layout: bin, gnuwin make and the gnu directory. It then
 * recursively collects GCC toolchains under gnu into a name lookup used by FindToolchain and
 * GetToolchainEnvironment. LocateInstallation picks a directory from the semicolon-separated
 * setting, and LocateOrPrompt falls back to asking the user and saving the chosen directory.
 * StartXsct and BuildEnvironment use the resolved paths to launch the XSCT script and to put tool
 * directories ahead of PATH.
 */
using Dravidor;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using Microsoft.Win32;

public class VitisToolchain
{
    public readonly InstallationInfo Installation;
    Dictionary<string, Toolchain2> _ToolchainsByName;
    public VitisToolchain(string directory)
    {
        Installation = ParseInstallationRoot(directory);
        // Toolchain names are looked up ignoring case.
        _ToolchainsByName = Installation.Toolchains.ToOverridingDictionary(i => i.Name, StringComparer.InvariantCultureIgnoreCase);
    }

    public Toolchain2 FindToolchain(string name)
    {
        return _ToolchainsByName.GetOrDefault(name);
    }

    InstallationInfo ParseInstallationRoot(string installationDirectory)
    {
        InstallationInfo result = new InstallationInfo { Directory = installationDirectory };
        // Each required part of the layout is checked in turn, and the first one missing throws.
        // An instance therefore only gets constructed when bin, make and the gnu root all exist at
        // that moment.
        if (!System.IO.Directory.Exists(result.BinDirectory))
            throw new DirectoryNotFoundException("Missing " + result.BinDirectory);

        result.MakePath = Path.Combine(result.Directory, @"gnuwin\bin\make.exe");
        if (!File.Exists(result.MakePath))
            throw new FileNotFoundException("Missing " + result.MakePath);

        string toolchainRoot = Path.Combine(result.Directory, "gnu");
        if(!System.IO.Directory.Exists(toolchainRoot))
            throw new DirectoryNotFoundException("Missing " + toolchainRoot);

        var toolchains = new List<Toolchain2>();
        AppendToolchains(Path.GetFullPath(toolchainRoot), toolchains);
        result.Toolchains = toolchains.ToArray();
        return result;
    }

    void AppendToolchains(string directory, List<Toolchain2> toolchains)
    {
        string bindir = Path.Combine(directory, "bin");
        // A directory with a bin subfolder is treated as a toolchain root and is not searched
        // further. If it holds zero or several *-gcc.exe files, nothing is added. Only directories
        // without bin are recursed into.
        if (System.IO.Directory.Exists(bindir))
        {
            string[] gccs = System.IO.Directory.GetFiles(bindir, "*-gcc.exe");
            if (gccs.Length == 1)
            {
                string gcc = Path.GetFileNameWithoutExtension(gccs[0]);
                // The name is the file name minus "-gcc", e.g. arm-none-eabi-gcc.exe gives
                // arm-none-eabi.
                toolchains.Add(new Toolchain2 { RootDirectory = directory, Name = gcc.Substring(0, gcc.Length - 4) });
            }
        }

        else foreach (string dir in System.IO.Directory.GetDirectories(directory))
            AppendToolchains(dir, toolchains);
    }

    public XsctSession StartXsct(string directory, string appLaunchFile = null, string appDiagName = null, string makefile = null)
    {
        // A null directory falls back to an XSCT folder under the application's install directory.
        if (directory == null)
            directory = Path.Combine(AppHost.InstallDirectory, "XSCT");
        InstallationInfo versions = Installation;
        string xsctBat = Path.Combine(versions.BinDirectory, "xsct.bat");
        List<string> environment = new List<string>();
        if (!appLaunchFile.IsNullOrEmpty())
            environment.Add(XsctSession.MakeLaunchScriptVariable(appLaunchFile));
        // A null setting counts as empty, and empty entries such as one left by a trailing
        // semicolon are dropped. The repository variable is only added when at least one directory
        // remains.
        string[] repoDirs = (AppHost.ActionRunner.Settings.Xilinx.ExtraRepositoryDirectories ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (repoDirs.Length > 0)
            environment.Add(XsctSession.MakeRepositoryPathVariable(repoDirs));
        ToolInvocation script = new ToolInvocation(xsctBat, directory, environment.ToArray(), appDiagName);
        XsctSession session = new XsctSession(script, this, makefile);
        // The session is shown only when there is an active session to show it in.
        AppHost.ActionRunner.ActiveSession?.ShowXsctSession(session, false);
        return session;
    }

    public static VitisToolchain LocateInstallation(string requestedSettingsBatch)
    {
        string vitisDirs = AppHost.ActionRunner.Settings.Xilinx.VitisDirectory;
        try
        {
            // Candidates keep the order of the setting. Entries that are not existing directories,
            // or whose existence check throws, are dropped.
            string[] candidates = vitisDirs.Split(';').Select(d => d.Trim()).Where(d => {
                try
                {
                    return System.IO.Directory.Exists(d);
                }
                catch
                {
                    return false;
                }
            }).ToArray();

            if (!string.IsNullOrEmpty(requestedSettingsBatch))
            {
                // The requested name is compared with the last path component of each candidate,
                // ignoring case. If nothing matches, the first existing candidate is used instead.
                foreach (string candidate in candidates)
                    if (string.Equals(Path.GetFileName(candidate), requestedSettingsBatch, StringComparison.OrdinalIgnoreCase))
                        return new VitisToolchain(candidate);
            }
            
            if (candidates.Length != 0)
                return new VitisToolchain(candidates[0]);
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as null rather than moving on to the next
            // candidate. This includes a null setting and a candidate whose layout check throws in
            // the constructor.
            Diagnostics2.Log.Error(ex, "failed to locate Vitis installation");
        }

        return null;
    }

    public static VitisToolchain LocateOrPrompt(string settingsBatch)
    {
        VitisToolchain result = LocateInstallation(settingsBatch);
        if (result != null)
            return result;

        // Declining the question or cancelling the file dialog throws OperationCanceledException
        // to the caller instead of returning null.
        return AppHost.Invoke(() => {
            if (!Dialogs2.AskYesNo("Could not find the Xilinx Vitis installation. Do you want to locate it manually?"))
                throw new System.OperationCanceledException();

            Dravidor.GUI.Portable.Services.FileBrowseRequest r = new Dravidor.GUI.Portable.Services.FileBrowseRequest(
                Dravidor.GUI.Portable.Services.FileDialogType.Open, "Locate Vitis Directory", "Vitis Settings Script|settings64.bat");
            string selectedFile = AppHost.GUIService.CommonDialogs.ShowFileDialog(r);

            if (string.IsNullOrEmpty(selectedFile))
                throw new System.OperationCanceledException();

            string dir = System.IO.Path.GetDirectoryName(selectedFile);
            // The toolchain is built before the setting is saved, so a directory failing the
            // layout checks throws and is never stored.
            VitisToolchain m = new VitisToolchain(dir);
            AppHost.ActionRunner.Settings.Xilinx.SetVitisDirectory(dir);
            AppHost.ActionRunner.Settings.Save();
            return m;
        });
    }

    public ModifiedEnvirionment GetToolchainEnvironment(string description, string machineName)
    {
        Toolchain2 toolchain = FindToolchain(machineName);
        // RootDirectory is checked because the struct itself cannot be null. The error names both
        // the description and the machine name.
        if (toolchain.RootDirectory == null)
            throw new Exception("Failed to locate the toolchain for " + description + " (" + machineName + ")");
        return BuildEnvironment(toolchain.BinDirectory);
    }

    public ModifiedEnvirionment BuildEnvironment(string directory)
    {
        // PATH becomes the given directory, the make directory, the installation bin directory and
        // then the existing %PATH%, e.g. X\gnu\arm\bin;X\gnuwin\bin;X\bin;%PATH%. TrimStart
        // removes the leading separator when directory is null or empty. RDI_PLATFORM is set to
        // win64 alongside it.
        return new ModifiedEnvirionment(new[] { "PATH", (directory + ";" +
            Path.GetDirectoryName(Installation.MakePath) + ";" +
            Installation.BinDirectory + ";" +
            "%PATH%").TrimStart(';'), "RDI_PLATFORM", "win64"});
    }

    public struct Toolchain2
    {
        public string RootDirectory;
        public string Name;
        /// <summary>
        /// This is derived on each access, and Path.Combine throws on a null RootDirectory, so
        /// check RootDirectory first as GetToolchainEnvironment does.
        /// </summary>
        public string BinDirectory { get { return Path.Combine(RootDirectory, "bin"); } }

        public override string ToString()
        {
            return Name + " in " + RootDirectory;
        }
    }

    public struct InstallationInfo
    {
        public string Directory;
        public string MakePath;
        public Toolchain2[] Toolchains;
        /// <summary>
        /// Both the existence check in ParseInstallationRoot and the xsct.bat path in StartXsct are
        /// built from this folder.
        /// </summary>
        public string BinDirectory { get { return Path.Combine(Directory, "bin"); } }
    }
}

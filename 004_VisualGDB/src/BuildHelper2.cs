/*
 * Builds a helper program from a bundled source file with GCC and returns where it lives on the
 * machine that will run it. BuildExecutable picks one of three routes. When neither the build host
 * nor the download connection override is valid, it compiles into the local temp directory.
 * Otherwise it reuses or produces a stub in the working directory of the download-support file
 * system, either by compiling on the build runner and transferring the result or by compiling
 * directly there. ParseCommand turns the toolchain's GCC path into a command and arguments, which
 * CompileSource clones, extends and runs, uploading the source first when the runner is remote.
 */
using System;
using System.IO;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// Contains helper methods for building helper executables with GCC and copying them to the target.
/// </summary>
class BuildHelper2
{
    /// <summary>
    /// Builds a helper executable from the given source file.
    /// </summary>
    /// <returns>
    /// The path of the built executable on the file system where it will be run.
    /// </returns>
    public static string BuildExecutable(PathSegments p, string stubForDownloader, string sourceFileName, string compilerArgs, bool wantDLL)
    {
        // The default compiler is plain "gcc" on the runner's search path; it is replaced only
        // when a toolchain supplies a GCC tool path.
        CommandLineAction gccVersionAction = new CommandLineAction {Command = "gcc"};
        ToolchainInfo engine = p.Toolchain;
        string gccVersionCommandLine = engine?.GetToolPath(KnownToolchainTool.GCC, false);
        if (gccVersionCommandLine != null)
            gccVersionAction = ParseCommand(engine, gccVersionCommandLine);

        CommandRunner2 req = p.BuildRunner ?? new CommandRunner2(new LocalFileSystem());
        string sourceFile = AppHost.GetHelperFilePath(sourceFileName);
        if (!File.Exists(sourceFile))
            throw new Exception(sourceFile + " not found!");

        // In the local case the artifact is cached in the temp directory under the stub's file
        // name, so a later call with the same stub skips compilation. Example: stub "x" with
        // wantDLL false on the primary platform gives "<temp>/x.exe".
        if (!RemoteHostSettings.IsValid(p.BuildHost) && !RemoteHostSettings.IsValid(p.DownloadConnectionOverride))
        {
            string executable = Path.Combine(Path.GetTempPath(), Path.GetFileName(stubForDownloader)) + GetArtifactExtensionForRemoteFS(wantDLL, true);
            if (!req.FileExists(executable))
                CompileSource(req, sourceFile, executable, compilerArgs, gccVersionAction);
            return executable;
        }

        // Falls back to the build runner when no separate download-support file system is set.
        CommandRunner2 fs = p.FileSystemForDownloadSupportTool ?? p.BuildRunner;

        string normalizedStubPath = fs.WorkingDirectory + "/" + stubForDownloader + GetArtifactExtensionForRemoteFS(wantDLL, false);
        // An existing stub is returned as it is, without comparing it to the source.
        if (fs.FileExists(normalizedStubPath))
            return normalizedStubPath;

        // Compile-on-target route: build on the build runner, bring the file to a local temp path
        // if that runner is remote, then upload it to fs.
        if ((engine != null) && p.WantCompileOnTarget)
        {
            string localPath, remotePath;

            if (!req.IsLocal)
            {
                localPath = req.WorkingDirectory + "/" + Guid.NewGuid() + ".so";
            }
            else
            {
                localPath = AppHost.GetTempFileName();
            }

            // remotePath starts equal to localPath, so the finally block deletes a separate local
            // copy only when one was made.
            remotePath = localPath;

            try
            {
                CompileSource(req, sourceFile, localPath, compilerArgs, gccVersionAction);

                if (!req.IsLocal)
                {
                    remotePath = AppHost.GetTempFileName();
                    // Moves the compiled file off the remote runner into a new local temp file
                    // before it is uploaded to fs.
                    if (!req.TryDownloadFile(localPath, remotePath, out _, null))
                        throw new Exception("Failed to download " + remotePath + " to " + localPath);
                }

                if (!fs.UploadFile(normalizedStubPath, remotePath, null))
                    throw new Exception("Failed to upload " + remotePath + " to " + normalizedStubPath);

                // Sets the executable bit on the uploaded stub; the command's result is not
                // checked.
                fs.RunCommand("chmod", "+x " + normalizedStubPath, null, null, -1, CommandFlags.None, null);
                return normalizedStubPath;
            }
            finally
            {
                // Runs on success and on failure, removing the build output from the runner.
                req.TryRemoveFile(localPath);
                if ((remotePath != localPath) && System.IO.File.Exists(remotePath))
                    System.IO.File.Delete(remotePath);
            }
        }
        else
        {
            // Otherwise GCC runs directly on fs and writes the stub in place.
            CompileSource(fs, sourceFile, normalizedStubPath, compilerArgs, gccVersionAction);
            return normalizedStubPath;
        }
    }

    /// <summary>
    /// Splits at the first space, so "gcc -m32 -O2" gives command "gcc" and arguments "-m32 -O2". A
    /// null value becomes an empty command, and the environment comes from the toolchain.
    /// </summary>
    static CommandLineAction ParseCommand(ToolchainInfo engine, string value, string wd = null)
    {
        value = value ?? "";
        CommandLineAction rs = new CommandLineAction {WorkingDirectory = wd, Environment = engine.GetFullEnvironment()};

        int idx = value.IndexOf(' ');
        if (idx == -1)
            rs.Command = value;
        else
        {
            rs.Command = value.Substring(0, idx);
            rs.Arguments = value.Substring(idx + 1);
        }

        return rs;
    }

    /// <summary>
    /// Windows-style extensions are used only for the local file system on the primary platform;
    /// otherwise libraries get ".so" and executables get no extension.
    /// </summary>
    static string GetArtifactExtensionForRemoteFS(bool wantDLL, bool isLocalFilesystem)
    {
        if (isLocalFilesystem && Platform2.IsPrimaryPlatform)
            return wantDLL ? ".dll" : ".exe";
        else
            return wantDLL ? ".so" : "";
    }

    public static string CompileSource(CommandRunner2 fs, string sourceFileName, string targetFileName, string customCode, CommandLineAction gccVersionAction)
    {
        string sourceFileOnFS = sourceFileName;
        if (!fs.IsLocal)
        {
            sourceFileOnFS = fs.WorkingDirectory + "/" + Path.GetFileName(sourceFileName);

            if (!fs.UploadFile(sourceFileOnFS, sourceFileName, null))
                throw new Exception("Failed to upload " + sourceFileName + " to " + sourceFileOnFS);
        }
        // Cloned so that AppendArguments does not alter the caller's action, which is shared
        // across calls.
        gccVersionAction = gccVersionAction.Clone();

        try
        {
            // Example: source "/w/a.c", target "/w/a" and customCode "-lpthread" append
            // "\"/w/a.c\" -o \"/w/a\" -lpthread".
            gccVersionAction.AppendArguments($"\"{sourceFileOnFS}\" -o \"{targetFileName}\" {customCode}");

            if (!fs.RunCommand(gccVersionAction.Command, gccVersionAction.Arguments, gccVersionAction.WorkingDirectory, gccVersionAction.Environment, -1, CommandFlags.None, null).Success)
                throw new Exception("Failed to build " + sourceFileOnFS);
        }
        finally
        {
            if (!fs.IsLocal)
                fs.TryRemoveFile(sourceFileOnFS);
        }

        return targetFileName;
    }
}

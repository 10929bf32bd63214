/*
 * Finds MinGW installations and turns a MinGW root folder into a toolchain definition.
 * FindMinGwInstallations looks for MinGW\bin\mingw32-make.exe at the root of each fixed drive.
 * Analyze maps a chosen executable to its root folder, and Import passes that root to
 * CreateToolchainDefinition. That method locates the compiler tools in bin, takes make from bin or
 * an MSYS bin folder, and maps the root to /mingw for GDB paths. Lookup errors are swallowed and
 * yield null or an empty set.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Wizard.Toolchains;
using System.IO;
using VisualGDBProjectHelpers;

internal class MinGwToolchainProvider : IToolchainProvider
{
    public static HashSet<string> FindMinGwInstallations()
    {
        // The set ignores case, so one root reached through differently cased paths is stored
        // once. The try surrounds the whole loop, so an error on any drive ends the scan and
        // returns the roots found so far.
        HashSet<string> hsh = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.Fixed)
                {
                    string root = Path.Combine(d.RootDirectory.FullName, "MinGW");
                    if (File.Exists(root + "\\bin\\mingw32-make.exe"))
                        hsh.Add(root);
                }
            }
        }
        catch
        {
        }

        return hsh;
    }

    /// <summary>
    /// The method prefers mingw32-make.exe in bin and falls back to make.exe in the MSYS bin folder
    /// under bin's parent. It returns null if neither exists.
    /// </summary>
    private static string GetMakeLocation(string binDir)
    {
        try
        {
            string path = binDir + "\\mingw32-make.exe";
            if(File.Exists(path))
                return path;
        }
        catch
        {
        }
        
        try
        {
            string msysPath = GetMSYSPath(Path.GetDirectoryName(binDir));
            if (msysPath != null)
            {
                string path = Path.Combine(msysPath, "make.exe");
                if (File.Exists(path))
                    return path;

            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The method returns the bin folder of the first msys subfolder that has one, such as
    /// C:\MinGW\msys\1.0\bin. Which subfolder comes first depends on the order that
    /// Directory.GetDirectories returns them.
    /// </summary>
    private static string GetMSYSPath(string mingwRoot)
    {
        try
        {
            string dir = Path.Combine(mingwRoot, "msys");
            if (!Directory.Exists(dir))
                return null;
            foreach (var subDir in Directory.GetDirectories(dir))
            {
                string res = Path.Combine(subDir, "bin");
                if (Directory.Exists(res))
                    return res;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public static ToolchainDefinition CreateToolchainDefinition(string path)
    {
        // A null path gives null, but a root without a bin folder throws.
        if (path == null)
            return null;

        string binDir = path + "\\bin";
        if (!Directory.Exists(binDir))
            throw new Exception(binDir + " does not exist!");

        string msysPath = GetMSYSPath(path);
        if (msysPath == null)
            msysPath = path + "\\msys\\1.0\\bin";

        ToolchainDefinition def = new ToolchainDefinition(false) { Name = "MinGW", Location = path, GCC = Cleaner.FindFileInDirectory(binDir, "gcc.exe", false), GXX = Cleaner.FindFileInDirectory(binDir, "g++.exe", false), GDB = Cleaner.FindFileInDirectory(binDir, "gdb.exe", false), AR = Cleaner.FindFileInDirectory(binDir, "ar.exe", false), OBJCOPY = Cleaner.FindFileInDirectory(binDir, "objcopy.exe", false), Make = GetMakeLocation(binDir),
            AdditionalPathDirectories = new string[] { path + "\\bin", msysPath} };
        def.SourceDirMapping = new SourceDirMapping { Directories = new List<SourceDirMappingEntry> { new SourceDirMappingEntry { LocalDir = path, RemoteDir = "/mingw" } }, PathStyle = GDBPathStyle.MinGWUnixSlash };

        return def;
	}

    
    public TextValue Analyze(string fileName)
    {
        string dir = Path.GetDirectoryName(fileName), mingwRoot = dir;

        // For example, C:\MinGW\bin\gcc.exe gives dir C:\MinGW\bin and root C:\MinGW. A file
        // outside a bin folder keeps its own folder as the root.
        if (Path.GetFileName(mingwRoot).ToLower() == "bin")
            mingwRoot = Path.GetDirectoryName(mingwRoot);   //GCC toolchain is located in BIN subdirectory of the MinGW root directory

        return new TextValue(mingwRoot);
    }

    public ToolchainDefinition Import(TextValue location)
    {
        return CreateToolchainDefinition(location.Primary);
    }

    public string FileFilter
    {
        get { return "Mingw executables|mingw*.exe"; }
    }

    public string InstallerMask
    {
        get { return "Locate a MinGW binary directory"; }
    }

	public string DefaultName { get { return "MinGW"; } }
}

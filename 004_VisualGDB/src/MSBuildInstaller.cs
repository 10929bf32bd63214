/*
 * Installs an extension package into a Visual Studio installation, given the installation
 * directory and the year of its release. RunFromArguments checks the command line and calls
 * Install. Install validates the VSPackage source folder next to the executing assembly. It writes
 * a rewritten manifest and pkgdef into a subfolder of the IDE Extensions directory, then copies
 * the remaining package files there. For every year except 2008, it also copies the MSBuild stub
 * tree into the platform folder chosen by GetMSBuildIntegrationPath and records that folder's
 * path.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

static class MSBuildInstaller
{
	const string VSX_ROOT = @"Common7\IDE\Extensions";

	/// <summary>
	/// Returns the MSBuild platforms folder for a year, or null for 2008, which Install reads as
	/// "no MSBuild integration"; any unlisted year throws.
	/// </summary>
	static string GetMSBuildIntegrationPath(string vsInstallDir, int vsYear)
	{
		// The 2010–2015 paths come from the ProgramFiles special folder, which a 32-bit process on
		// 64-bit Windows resolves to the x86 Program Files folder, so a 64-bit process would land
		// elsewhere.
		if (IntPtr.Size != 4)
			throw new Exception("MSBuild location logic requires a 32-bit runtime");

		switch (vsYear)
		{
			case 2008:
				return null;
			case 2010:
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MSBuild\Microsoft.Cpp\v4.0\Platforms");
			case 2012:
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MSBuild\Microsoft.Cpp\v4.0\V110\Platforms");
			case 2013:
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MSBuild\Microsoft.Cpp\v4.0\V120\Platforms");
			case 2015:
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MSBuild\Microsoft.Cpp\v4.0\V140\Platforms");
			case 2017:
				return Path.Combine(vsInstallDir, @"Common7\IDE\VC\VCTargets\Platforms");
			case 2019:
				return Path.Combine(vsInstallDir, @"MSBuild\Microsoft\VC\v160\Platforms");
			case 2022:
			case 2026:
			{
				// Probes the newest toolset folder first, and a folder counts only if it exists
				// and has at least one subdirectory; e.g. with v180\Platforms absent and
				// v170\Platforms holding Win32 and x64, the v170 path is returned.
				foreach (string subfolder in new[]{"v180", "v170", "v160"})
				{
					string fullPath = Path.Combine(vsInstallDir, @"MSBuild\Microsoft\VC\" + subfolder + @"\Platforms");
					if (Directory.Exists(fullPath) && Directory.GetDirectories(fullPath).Length > 0)
						return fullPath;
				}
				// When no candidate qualifies, the v160 path is returned without checking that it
				// exists.
				return Path.Combine(vsInstallDir, @"MSBuild\Microsoft\VC\v160\Platforms");
			}
			default:
	            throw new Exception("Unknown Visual Studio year: " + vsYear);
		}
	}

	public static void Install(string vsInstallDir, int vsYear)
	{
        string vsDir = Path.Combine(vsInstallDir, VSX_ROOT);
        if (!Directory.Exists(vsDir))
            throw new Exception("Missing " + vsDir);

	    string targetDir = NativePath.CombineAll(new string[] { vsDir, "Dravidor", "VisualGDB" });


	    // Sources come from the VSPackage folder beside the running assembly, and that assembly
	    // directory is also what gets substituted into the pkgdef.
	    string tesrDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	    string msDir = Path.Combine(tesrDir, "VSPackage");
	    if (!Directory.Exists(msDir))
	        throw new Exception("Missing " + msDir);

	    // The 2010 install uses its own manifest template and every other year shares one, while
	    // the pkgdef is per year, e.g. VSPackage2019.pkgdef.
	    string manifest = Path.Combine(msDir, (vsYear == 2010) ? "extension2010.vsixmanifest" : "extension.vsixmanifest");
	    string pkgDef = Path.Combine(msDir, string.Format("VSPackage{0}.pkgdef", vsYear));
	    if (!File.Exists(manifest))
	        throw new Exception("Missing " + manifest);
        if (!File.Exists(pkgDef))
            throw new Exception("Missing " + pkgDef);

		// Marker files that already exist in the Extensions directory are overwritten with empty
		// content; missing ones are not created.
		foreach(string nonceFile in new[]{Path.Combine(vsDir, "extensions.configurationchanged"), Path.Combine(vsDir, "clearcache.changed")})
			if(File.Exists(nonceFile))
				File.WriteAllText(nonceFile, "");

	    Directory.CreateDirectory(targetDir);

	    ManifestWriter.RewriteManifest(manifest, tesrDir, vsYear, Path.Combine(targetDir, "extension.vsixmanifest"));
	    RewritePkgDef(pkgDef, targetDir, tesrDir);

	    
	    // Manifest and pkgdef templates are skipped (extension compared case-insensitively)
	    // because their rewritten forms were written above; all other files are copied flat,
	    // replacing existing ones.
	    foreach (string fileName in Directory.GetFiles(msDir).Where(f => Path.GetExtension(f).ToLower() != ".vsixmanifest" && Path.GetExtension(f).ToLower() != ".pkgdef"))
	    {
	        string targetName = Path.Combine(targetDir, Path.GetFileName(fileName));
            Console.WriteLine(fileName + " => " + targetName);
			File.Copy(fileName, targetName, true);
        }

	    string buildIntegrationPath = GetMSBuildIntegrationPath(vsInstallDir, vsYear);
		if (buildIntegrationPath != null)
		{
		    string integrationSource = Path.Combine(msDir, "Stub");
		    string integrationFolder = Path.Combine(buildIntegrationPath, "VisualGDB");
			Console.WriteLine(integrationSource + " => " + integrationFolder);
	        Directory.CreateDirectory(integrationFolder);
	        Cleaner.CopyDirectoryTree(integrationSource, integrationFolder, null);
	        // Only the presence of the targets file is checked, and a failure here is raised after
	        // the stub files have already been copied.
	        if (!File.Exists(Path.Combine(integrationFolder, "Microsoft.Cpp.VisualGDB.targets")))
		        throw new Exception("MSBuild stub is incomplete in " + integrationFolder);
            // The package folder receives a plain-text file holding the stub folder path.
            File.WriteAllText(Path.Combine(targetDir, "MSBuild.ref"), integrationFolder);
		}
	}

	/// <summary>
	/// Rewrites every line of the pkgdef, replacing each $PackageFolder$ with the third argument,
	/// and writes the result to a fixed file name in manifestDir; Install passes the install folder
	/// as manifestDir and the assembly directory as the replacement.
	/// </summary>
	private static void RewritePkgDef(string srcFile, string manifestDir, string targetDir)
	{
		string targetName = Path.Combine(manifestDir, "VisualGDB.pkgdef");
		Console.WriteLine(srcFile + " => " + targetName);
		string[] content = File.ReadAllLines(srcFile);
		for (int i = 0; i < content.Length; i++)
			content[i] = content[i].Replace("$PackageFolder$", targetDir);
		File.WriteAllLines(targetName, content);
	}

	static string exeName { get { return Path.GetFileName(Assembly.GetEntryAssembly().Location); } }

	public static int RunFromArguments(string[] args)
	{

		int vsYear;

		// args[1] is the Visual Studio directory and args[2] the year, and args[0] is not
		// inspected; a missing or non-numeric year gives the usage error.
		if (args.Length < 3 || !Int32.TryParse(args[2], out vsYear))
			throw new Exception("Usage: " + exeName + " /install <Visual Studio directory> <Visual Studio year>");

		if (!Directory.Exists(args[1]))
			throw new Exception("Missing VS directory: " + args[1]);

		Install(args[1], vsYear);
		return 0;
	}
}

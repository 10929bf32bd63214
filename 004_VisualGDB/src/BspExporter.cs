/*
 * Exports a configured MCU's board support package into a fresh target folder. It copies the
 * package tree, then the chosen frameworks and samples, rewrites framework paths to point inside
 * the new package and writes a BSP.xml that lists just this MCU. It then zips the folder into an
 * archive inside it and reloads the catalog from it. The work runs as an itemized action with four
 * step labels, and each ReportTaskCompletion or SkipCurrentTask call moves to the next label, so
 * these calls must stay in the same order as the labels.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.XPath;
using BSPEngine;
using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExpressions;

internal class BspExporter
{
	/// <summary>
	/// Swaps the framework-root macro for a path under the package's frameworks folder, e.g.
	/// "$$SYS:FRAMEWORK_ROOT$$/src/a.c" with "usb" becomes
	/// "$$SYS:BSP_ROOT$$/frameworks/usb/src/a.c". A null name gives null.
	/// </summary>
	static string Helper(string name, string frameworkName)
	{
		if(name != null)
			return name.Replace("$$SYS:FRAMEWORK_ROOT$$", "$$SYS:BSP_ROOT$$/frameworks/" + frameworkName);
		return null;
	}

	/// <summary>
	/// Replaces the array through ref with a rewritten copy; a null array stays null.
	/// </summary>
	static void MapStringArray(ref string[] files, string frameworkName)
	{
		files = files?.ArraySelect(item => Helper(item, frameworkName));
	}


	public static void ExportBsp(EmbeddedProfile profile, BSPEngine.LoadedBSP.ConfiguredMCU mcu, string packageFile, BSPCopyingParameters copyParameters)
	{
		AppHost.ActionRunner.RunItemized<int>(progress =>
		{
			string target = copyParameters.TargetDirectory;

			// When there is nothing to delete, the first step is skipped so the progress labels
			// stay in step.
			if (Directory.Exists(target))
			{
				PackageInstaller.CleanupPackageFolder(target);
				progress.ReportTaskCompletion();
			}
			else
				progress.SkipCurrentTask();
			Directory.CreateDirectory(target);

			Cleaner.CopyDirectoryTree(packageFile, target, null);

			List<EmbeddedFramework> frameworks = new List<EmbeddedFramework>();
			List<FileCondition> allConditions = new List<FileCondition>();

			foreach (var framework in copyParameters.Frameworks.EnsureNotNull())
			{
				string fDir = NativePath.CombineAll(new string[] { target, "frameworks", framework.ShortName });
				Directory.CreateDirectory(fDir);
				// The filter returns false for EFP.xml, framework.cmake and framework.cmake.ver,
				// matched case-insensitively, so those files are not copied.
				Cleaner.CopyDirectoryTree(framework.Directory, fDir, (src, isDir) =>
				{
					//Skip the original XML; we'll add our own below
					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(src), "EFP.xml") == 0)
						return false;

					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(src), "framework.cmake") == 0)
						return false;

					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(src), "framework.cmake.ver") == 0)
						return false;

					return true;
				});


				// These assignments change the framework objects held by copyParameters
				// themselves, so callers see the rewritten paths and the cleared MCU filter
				// afterwards.
				MapStringArray(ref framework.Framework.AdditionalSourceFiles, framework.ShortName);
				MapStringArray(ref framework.Framework.AdditionalHeaderFiles, framework.ShortName);
				MapStringArray(ref framework.Framework.AdditionalIncludeDirs, framework.ShortName);
				MapStringArray(ref framework.Framework.AdditionalForcedIncludes, framework.ShortName);
				framework.Framework.MCUFilterRegex = null;

				foreach (var fc in framework.Package.FileConditions.EnsureNotNull())
				{
					// File conditions get the same path rewrite and are gathered into one list for
					// the whole package.
					fc.FilePath = Helper(fc.FilePath, framework.ShortName);
					allConditions.Add(fc);
				}

				frameworks.Add(framework.Framework);
			}

			List<string> allSamples = new List<string>();
			foreach (var sample in copyParameters.Samples.EnsureNotNull())
			{
				string sDir = NativePath.CombineAll(new string[] { target, "samples", sample.ShortName });
				Directory.CreateDirectory(sDir);

				// Sample paths are stored relative to the package root and become the package's
				// Examples list.
				allSamples.Add("samples\\" + sample.ShortName);

				XmlTools.SaveObject(new EmbeddedProjectSample { Name = sample.ShortName, RequiredFrameworks = sample.Frameworks, DoNotUpgradeCToCpp = true }, Path.Combine(sDir, "sample.xml"));
				foreach (var file in sample.AllFiles.EnsureNotNull())
				{
					string dest = Path.Combine(sDir, file.RelativeName);
					Directory.CreateDirectory(Path.GetDirectoryName(dest));
					// File.Copy without the overwrite flag throws if the destination already
					// exists.
					File.Copy(file.FullName, dest);
				}

			}

			var pkg = new BoardSupportPackage
			  {
				  PackageID = copyParameters.ID,
				  PackageVersion = copyParameters.Version,
				  PackageDescription = copyParameters.Name,
				  GNUTargetID = mcu.BSP.Toolchain.Toolchain.GNUTargetID,
				  MCUFamilies = new MCUFamily[0],
				  SupportedMCUs = new[] {mcu.ExpandedMCU},
				  Frameworks = frameworks.ToArray(),
				  FileConditions = allConditions.ToArray(),
				  Examples = allSamples.ToArray(),
			  };

			// The first supported MCU is the configured MCU passed in, renamed here to the device
			// name the user chose.
			pkg.SupportedMCUs[0].UserFriendlyName = copyParameters.DeviceName;
			XmlTools.SaveObject(pkg, Path.Combine(target, "BSP.xml"));
			progress.ReportTaskCompletion();

			progress.ReportTaskProgress();

			ZipHelper helper = new ZipHelper(new string[0]);
			// The archive is written inside the folder it zips, so the filter leaves out every
			// .vgdbxbsp file, including the new archive itself.
			helper.CreateNewZip(target, Path.Combine(target, "BSP.vgdbxbsp"), f => !f.EndsWith(".vgdbxbsp", StringComparison.InvariantCultureIgnoreCase), null);
			progress.ReportTaskCompletion();

			progress.ReportTaskProgress();
			BspFileProcessor.UpdateBspFiles(pkg, target, true);

			// The catalog is rebuilt from the exported folder, so the new package can be used at
			// once.
			AppHost.FrameworkCatalog.ReloadFromFolder(LoadedBSP.Load(new BSPSummary(target), mcu.BSP.Toolchain, default(LoadedBSP.BSPSource)), target);
			AppHost.Reset2();

			return 0;
		}, "Exporting BSP", default(ErrorHandler), "Deleting previous version...", "Copying files...", "Building BSP archive...", "Reloading BSP list..."
		);
	}
}

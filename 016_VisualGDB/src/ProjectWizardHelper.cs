/*
 * Builds the list of new-project wizards from .vsdir template descriptions and lets the user pick
 * one with a name and location. The chosen wizard is then created as a COM object through the
 * package and executed. Each .vsdir line names a template file whose Wizard= line supplies the
 * class GUID. The item icon is loaded as a resource from the package's own assembly. The chosen
 * location is written back to the registry as the next default. A second entry point shows an
 * import dialog offering a single embedded-project wizard and runs the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GardaTec.Dialogs;
using GardaTec.Abstractions;
using EnvDTE;
using VisualGDB.VSPackage;
using VisualGDB.Common_GUI.WPF;

internal static class ProjectWizardHelper
{
	[DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
	private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpFileName);

	[DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string moduleName);

	[DllImport("user32.dll")]
	private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool DestroyIcon(IntPtr lpIconName);

	[DllImport("kernel32", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool FreeLibrary(IntPtr hModule);


	public static void RunNewProjectWizard(VisualGDBPackageCommon pkg)
	{
		List<AddNewProjectItemWindow.Item> items = new List<AddNewProjectItemWindow.Item>();
		string rootDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(VisualGDB.VisualGDBSettings).Assembly.Location), "WizardTemplates");
		string ourAssembly = typeof(VisualGDBPackageCommon).Assembly.Location;
		Microsoft.Win32.RegistryKey key = AppHost.OpenRegistryKey("Preferences\\Wizards", true);
		foreach (var dir in System.IO.Directory.GetFiles(rootDir, "*.vsdir"))
			foreach (var line in System.IO.File.ReadAllLines(dir))
			{
				string[] fields = line.Split('|');
				// Lines are '|'-separated. Field 0 is the template path relative to
				// WizardTemplates, field 2 is the display name, field 6 is the icon resource ID
				// and field 8 is the base file name.
				if (fields.Length < 9)
					continue;
				string fullPath = System.IO.Path.Combine(rootDir, fields[0]);
				if (!System.IO.File.Exists(fullPath))
					continue;
				string prefix = "Wizard=";
				string guidStr = System.Linq.Enumerable.FirstOrDefault(System.IO.File.ReadAllLines(fullPath), line2 => line2.StartsWith(prefix))?.Substring(prefix.Length)?.Trim();
				Guid guid;
				// A missing Wizard= line leaves guidStr null, so Trim throws and the entry is
				// skipped, the same as an unparsable GUID.
				try { guid = new Guid(guidStr.Trim(new[] { '{', '}' })); }
				catch { continue; }

				IntPtr hIcon = IntPtr.Zero;
				IntPtr hInstance = IntPtr.Zero;
				var item = new AddNewProjectItemWindow.Item { FileNameBase = fields[8], Name = fields[2], Type = AddNewProjectItemWindow.ItemType.VisualGDBWizard, Tag = guid };
				// The icon is optional: any failure leaves CustomIconSource unset. The finally
				// block frees whichever handles were obtained, separately for each entry.
				try
				{
					hInstance = LoadLibrary(ourAssembly);
					if (hInstance != IntPtr.Zero)
					{
						hIcon = LoadIcon(hInstance, (IntPtr)int.Parse(fields[6]));
						item.CustomIconSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(hIcon, new System.Windows.Int32Rect(0, 0, 32, 32), System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(32, 32));
					}
				}
				catch { }
				finally
				{
					if (hIcon != IntPtr.Zero)
						DestroyIcon(hIcon);
					if (hInstance != IntPtr.Zero)
						FreeLibrary(hInstance);
				}
				items.Add(item);
			}
		// Sorted by display name, so the dialog order does not depend on file or line order.
		items.Sort((x, y) => x.Name.CompareTo(y.Name));

		IDTWizard wizard;
		// The dialog starts in the saved DefaultProjectLocation, or in c:\projects when none is
		// stored or the key could not be opened.
		var res = AddNewProjectItemWindow.Run(AppHost.GUIService, items.ToArray(), key?.GetValue("DefaultProjectLocation") as string ?? "c:\\projects", new SimpleLocalProjectItemWindowCallbacks(AppHost.GUIService), null);
		{
			object tag = res.Item?.Tag;
			// Only wizard items carry a Guid tag. When no item is chosen the tag is null and
			// nothing runs.
			if (tag is Guid)
			{
				Guid rclsid = (Guid)tag;
				Guid pIID = typeof(IDTWizard).GUID;
				wizard = (IDTWizard)pkg.CreateInstance(ref rclsid, ref pIID, typeof(IDTWizard));
				object dir; pkg.GetService<SVsShell, IVsShell>().GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out dir);
				string InstallDir = dir as string ?? throw new Exception("Unknown installation directory");
				// The install directory is normalized to end with a backslash before it is handed
				// to the wizard.
				if (!InstallDir.EndsWith("\\"))
					InstallDir += "\\";
				object[] args = { null, res.FinalName, System.IO.Path.Combine(res.Location, res.FinalName), InstallDir, true, "" };
				// Remembers the location for the next run, then closes the open solution without
				// saving before the wizard runs.
				key?.SetValue("DefaultProjectLocation", res.Location);
				((_DTE)pkg.DTE).Solution.Close(false);

				object[] customparams = { };
				wizardResult result = wizardResult.wizardResultCancel;

				wizard.Execute(pkg.DTE, IntPtr.Zero, ref args, ref customparams, ref result);
			}
		}
		key?.Close();
	}

	public static void RunImportProjectWizard(VisualGDBPackageCommon pkg)
	{
		var model = new ImportProjectDialog.ModelImpl(new IImportingProjectWizard[] { new EmbeddedProjectWizard(new ProjectWizardConstructionContext()) });
		var result = AppHost.GUIService.ShowModelBasedWindow<ImportProjectDialog.WizardSelectionResult>(model);

		// A dialog closed without a choice reaches the caller as an OperationCanceledException.
		if (result.Wizard == null)
			throw new System.OperationCanceledException();

		result.Wizard.Run(new ProjectWizardBase(pkg.EnsureAddInIsInitialized(false), true).CreateWizardHost(), result.Request);
	}
}

/*
 * Runs two project-creation flows. ShowAddNewProjectItem reads the .vsdir files in a
 * WizardTemplates folder and turns each usable line into a dialog item. Each item is tagged with a
 * wizard GUID taken from the file that the line names, and its icon is loaded from the package
 * assembly. After the user chooses, it creates that wizard through the package and executes it
 * with the chosen name and location. The last location is read from and saved to a preferences
 * registry key. RunImportWizard offers one import wizard in a selection window and runs the
 * choice; no choice means cancellation.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::VisualGDB.VSPackage;
using global::System.Runtime.InteropServices;
using global::Microsoft.VisualStudio.Shell.Interop;
using global::VisualGDB;
using global::System.IO;
using global::Microsoft.Win32;
using global::System.Windows.Interop;
using global::System.Windows.Media.Imaging;
using static global::GardaTec.Dialogs.AddNewProjectItemWindow;
using global::EnvDTE;

static class ProjectWizardLauncher
{
    /// <summary>
    /// Loads the package assembly as a module so that its native icon resources can be read.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
    static extern IntPtr LoadLibrary(
              [MarshalAs(UnmanagedType.LPStr)]string fileName);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    public static extern IntPtr GetModuleHandle(string moduleName);

    [DllImport("user32.dll")]
    static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyIcon(IntPtr icon);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr module);
    public static void ShowAddNewProjectItem(VisualGDBPackageCommon package)
    {
        List<Item> l = new List<Item>();
        string dir = Path.Combine(Path.GetDirectoryName(typeof(global::VisualGDB.VisualGDBSettings).Assembly.Location), "WizardTemplates");
        // This path is loaded as a native module below, only to read icon resources.
        string n = typeof(VisualGDBPackageCommon).Assembly.Location;
        RegistryKey x = ExtensibilityHelper.b("Preferences\\Wizards", true);
        foreach (var ws in Directory.GetFiles(dir, "*.vsdir"))
        {
            foreach (var line in File.ReadAllLines(ws))
            {
                // Lines are pipe-separated and need at least nine fields. Field 0 names the wizard
                // file, field 2 the display name, field 6 the numeric icon resource id and field 8
                // the base file name. For example, a line whose field 6 is 101 loads icon resource
                // 101.
                var ks = line.Split('|');
                if (ks.Length >= 9)
                {
                    string hs = Path.Combine(dir, ks[0]);
                    if (File.Exists(hs))
                    {
                        string wizard = "Wizard=";
                        // The value after the first line starting with Wizard= gives the GUID,
                        // with or without braces. If no such line exists, wizark is null and the
                        // Trim call throws. Like a malformed GUID, this makes the catch skip the
                        // entry.
                        string wizark = File.ReadAllLines(hs).FirstOrDefault((string af) => af.StartsWith(wizard))?.Substring(wizard.Length)?.Trim();
                        Guid ss;
                        try
                        {
                            ss = new Guid(wizark.Trim('{', '}'));
                        }
                        catch { continue; }
                        var j = IntPtr.Zero;
                        var moduleHandle = IntPtr.Zero;
                        var z = new Item { FileNameBase = ks[8], Name = ks[2], Type = ItemType.Wizard, Tag = ss };
                        // Loading the icon is best-effort. A bad resource id or any loading
                        // failure leaves the item without a custom icon, but the item is still
                        // listed.
                        try
                        {
                            moduleHandle = LoadLibrary(n);
                            if (moduleHandle != IntPtr.Zero)
                            {
                                j = LoadIcon(moduleHandle, (IntPtr)int.Parse(ks[6]));
                                z.CustomIconSource = Imaging.CreateBitmapSourceFromHIcon(j, new System.Windows.Int32Rect(0, 0, 32, 32), BitmapSizeOptions.FromWidthAndHeight(32, 32));
                            }
                        }
                        catch { }
                        finally
                        {
                            // The icon and module handles are released whether or not the bitmap
                            // was built.
                            if (j != IntPtr.Zero)
                                DestroyIcon(j);
                            if (moduleHandle != IntPtr.Zero)
                                FreeLibrary(moduleHandle);
                        }

                        l.Add(z);
                    }
                }
            }
        }

        // The items are sorted by display name with string.CompareTo, which is a culture-sensitive
        // ordering.
        l.Sort((Item g, Item e) => g.Name.CompareTo(e.Name));
        // The dialog starts at the location saved in the registry key. It falls back to
        // c:\projects when the key or the value is missing.
        var ds = GardaTec.Dialogs.AddNewProjectItemWindow.Run(ExtensibilityHelper.u2(), l.ToArray(), x?.GetValue("DefaultProjectLocation") as string ?? "c:\\projects", new GardaTec.Dialogs.SimpleLocalProjectItemWindowCallbacks(ExtensibilityHelper.u2()), null);
        // Only an item tagged with a GUID launches a wizard. A cancelled dialog, or one that
        // returns no item, falls through to closing the key.
        if (ds.Item?.Tag is Guid)
        {
            var wizardId = (Guid)ds.Item.Tag;
            var iid = typeof(EnvDTE.IDTWizard).GUID;
            // The wizard is created by its class id through the package and requested as
            // IDTWizard.
            var w = (EnvDTE.IDTWizard)package.CreateInstance(ref wizardId, ref iid, typeof(EnvDTE.IDTWizard));
            object shell;
            package.GetService<SVsShell, IVsShell>().GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out shell);
            // The install directory must come back as a string. It is given a trailing backslash
            // before it goes into the context parameters.
            string installdir = (shell as string) ?? throw new Exception("Unknown installation directory");
            if (!installdir.EndsWith("\\"))
                installdir = installdir + "\\";
            // The context parameters are, in order: null, the project name, the project directory
            // (location plus name), the install directory, true and an empty string. For example,
            // location C:\p with name Demo gives C:\p\Demo.
            object[] contextParams = new object[] { null, ds.FinalName, Path.Combine(ds.Location, ds.FinalName), installdir, true, "" };
            // The chosen location is saved before the key is closed. The Close after the if block
            // runs on both paths.
            x?.SetValue("DefaultProjectLocation", ds.Location);
            x?.Close();
            ((global::EnvDTE._Solution)((global::EnvDTE._DTE)package.DTE).Solution).Close(false);
            // The open solution has just been closed without saving, so the wizard runs with no
            // solution loaded and no custom parameters. result starts as cancel and is passed by
            // reference, but it is not read afterwards.
            object[] customParams = new object[] { };
            wizardResult result = wizardResult.wizardResultCancel;

            w.Execute(package.DTE, 0, ref contextParams, ref customParams, ref result);
        }
        x?.Close();
    }
    /// <summary>
    /// A null selected wizard, such as when the window is dismissed, is turned into an
    /// OperationCanceledException instead of a null dereference.
    /// </summary>
    public static void RunImportWizard(VisualGDBPackageCommon package)
    {
        var model = new GardaTec.Dialogs.ImportProjectDialog.ModelImpl(new GardaTec.Abstractions.IImportingProjectWizard[] { new ImportWizard(new GardaTec.Abstractions.ProjectWizardConstructionContext()) });
        var res1 = ExtensibilityHelper.u2().ShowModelBasedWindow<GardaTec.Dialogs.ImportProjectDialog.WizardSelectionResult>(model);
        ((res1.Wizard ?? throw new OperationCanceledException())).Run(new DteWizardContext(package.EnsureAddInIsInitialized(false), true).f(), res1.Request);
    }
}

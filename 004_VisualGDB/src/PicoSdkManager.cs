/*
 * Keeps track of the Raspberry Pi Pico SDKs a project can use: those embedded in the PicoSDK
 * toolchain, and those cloned, installed from a package or registered by hand under a base
 * directory. Non-embedded SDKs are recorded in an XML database kept in that base directory. The
 * git clone, package install and folder registration paths each end by appending a record through
 * AddCheckout. GetSdkItems merges the embedded SDKs with database records whose folder still holds
 * a CMakeLists.txt, and FindSdkItem looks a reference up in that merged list.
 */
using Microsoft.Win32;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using VisualGDB.Backend.Packages;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Tools;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

static partial class PicoSdkManager
{
    /// <summary>
    /// Each constructor sets one ItemType: SDKPackage for a resolved checkout with its folder,
    /// Error for a reference with no folder, and EmbeddedSDK for an SDK shipped with the toolchain.
    /// </summary>
    public class SDKItem : IPresentableSDKItem
    {
        public readonly PicoSDKReference Reference;
        public readonly string Directory;
        public readonly ToolchainBase.EmbeddedSdkInfo EmbeddedSDK;

        public ItemType ItemType { get; }

        public PicoSDKSource Source => Reference.Source;
        /// <summary>
        /// Error items are built without a directory, so they show "(missing)" instead of a path.
        /// </summary>
        public string LocationText => ItemType == ItemType.Error ? $"(missing)" : $"in {Directory}";

        public string Version => Reference.Version;

        public SDKItem(PicoSDKReference reference, string dir)
        {
            Reference = reference;
            Directory = dir;
            ItemType = ItemType.SDKPackage;
        }

        public SDKItem(PicoSDKReference unresolvedReference)
        {
            Reference = unresolvedReference;
            ItemType = ItemType.Error;
        }

        /// <summary>
        /// Directory takes the SDK's DisplayName, which is treated as a path. SubdirectoryHint
        /// stores that path relative to baseDir, which lets FindEmbeddedSdk tell apart two SDKs
        /// that share a Description.
        /// </summary>
        public SDKItem(ToolchainBase.EmbeddedSdkInfo sdk, string baseDir)
        {
            ItemType = ItemType.EmbeddedSDK;
            EmbeddedSDK = sdk;
            Directory = sdk.DisplayName;
            Reference = new PicoSDKReference
            {
                Version = sdk.Description,
                SubdirectoryHint = PathUtil.GetRelativePath(baseDir, sdk.DisplayName, PathUtil.PathSemanticsOptions.Normalize, PathSemanticsFlags.Default),
                Source = PicoSDKSource.Embedded
            };
        }

        public override string ToString() => Reference.Version;
    }

    public static string PicoSdkBaseDirectory
    {
        get
        {
            // An empty or null setting falls back to a PicoSDK folder under the application data
            // directory.
            var location = AppHost.ActionRunner.Settings.Embedded.Other.PicoSDKCheckoutDirectory;
            if (string.IsNullOrEmpty(location))
                location = Path.Combine(AppHost.DataDirectory, "PicoSDK");
            return location;
        }
    }

    public static string PicoSdksXmlPath => Path.Combine(PicoSdkBaseDirectory, "PicoSDKs.xml");

    static SerializedFileStore<PicoSDKDatabase> GetDatabase()
    {
        // A new store object is created on every call, so each edit below works on its own
        // instance and saves it.
        return new SerializedFileStore<PicoSDKDatabase>(PicoSdksXmlPath);
    }

    /// <summary>
    /// When embeddedOnly is true, the database is never read. Failures while listing the embedded
    /// SDKs, or while processing a single checkout, are logged and skipped so the other entries are
    /// still returned. The outer catch returns whatever was collected before the failure.
    /// </summary>
    public static SDKItem[] GetSdkItems(bool embeddedOnly)
    {
        var rs = new List<SDKItem>();
        try
        {
            try
            {
                var dir = AppHost.FrameworkCatalog.PicoSdkTools.BaseDirectory;
                foreach (ToolchainBase.EmbeddedSdkInfo i in AppHost.FrameworkCatalog.PicoSdkTools.InstalledSdks)
                    rs.Add(new SDKItem(i, dir));
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load embedded PicoSDKs");
            }

            if (!embeddedOnly)
            {
                // A missing database, Data object or Checkouts array is treated as an empty list.
                foreach (var i in GetDatabase()?.Data?.Checkouts ?? new PicoSDKDatabase.SDKCheckout[0])
                {
                    try
                    {
                        // A null Location means the SDK sits under the base directory in the
                        // reference's DirectoryName. An absolute Location, as stored by
                        // ReadSdkVersionFromFolder, survives Path.Combine unchanged because a
                        // rooted second argument replaces the first.
                        string loc = i.Location ?? i.Reference.DirectoryName;
                        loc = Path.Combine(PicoSdkBaseDirectory, loc);
                        // A checkout whose folder is gone or lacks CMakeLists.txt is left out
                        // silently rather than returned as an Error item.
                        if (!File.Exists(Path.Combine(loc, "CMakeLists.txt")))
                            continue;
                        rs.Add(new SDKItem(i.Reference, loc));
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.Log.Error(ex, "failed to process" + i.Reference.ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to enumerate Raspberry Pi Pico SDKs");
        }

        return rs.ToArray();
    }

    public static void RemoveCheckouts(PicoSDKReference reference)
    {
        var database = GetDatabase();
        // Drops every record equal to the reference; the files on disk are not touched.
        database.Data.Checkouts = database.Data.Checkouts.Where(i => !i.Reference.Equals(reference)).ToArray();
        database.Save();
    }

    public static string AddCheckout(PicoSDKReference reference, string location = null)
    {
        var database = GetDatabase();
        // Distinct removes repeated records according to SDKCheckout's own equality, so adding the
        // same reference twice does not always grow the list.
        database.Data.Checkouts = database.Data.Checkouts.AppendSlow(new PicoSDKDatabase.SDKCheckout
        {
            Reference = reference,
            Location = location
        }).Distinct().ToArray();

        database.Save();
        // The database file lives in PicoSdkBaseDirectory, so without an explicit location the
        // result is that directory plus the reference's DirectoryName, which is the same path
        // GetSdkItems checks.
        return location ?? Path.Combine(Path.GetDirectoryName(database.FilePath), reference.DirectoryName);
    }

    public static SDKItem FindSdkItem(PicoSDKReference reference)
    {
        // Embedded references are searched only among embedded items, which skips reading the
        // database.
        return GetSdkItems(reference.Source == PicoSDKSource.Embedded).FirstOrDefault(i => i.Reference.Equals(reference));
    }

    public static string GetPrebuiltPath(string sdkDir)
    {
        // Returns the "prebuilt" subfolder only if it exists; a null or empty sdkDir, or a missing
        // folder, gives null.
        if (string.IsNullOrEmpty(sdkDir))
            return null;
        var prebuilt = Path.Combine(sdkDir, "prebuilt");
        if (Directory.Exists(prebuilt))
            return prebuilt;
        return null;
    }

    public static string GetPackageUrl(bool useMirror)
    {
        return PackageInstaller.AuxiliaryPackages.Pico.Resolve(useMirror, false, PackageInstaller.PathMode.Directory);
    }

    static string QuoteArgument(string value)
    {
        // Embedded quotes are removed, and trailing backslashes are trimmed because they would
        // escape the closing quote. For example, C:\sdk\ becomes "C:\sdk", and null becomes "".
        return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
    }

    /// <summary>
    /// The three git steps run in order. Both the submodule update and the examples clone run
    /// inside the folder the first clone creates. The checkout is recorded without a Location, so
    /// it resolves through DirectoryName under the base directory.
    /// </summary>
    public static void CloneSdkFromGit(string version)
    {
        var actions = new List<ActionStep>();
        var git = GitPathLocator.GetToolPath(GitPathLocator.Tool.Git);
        Directory.CreateDirectory(PicoSdkBaseDirectory);
        var reference = new PicoSDKReference { Source = PicoSDKSource.Git, Version = version };

        actions.Add(new ActionStep("Cloning SDK...", new CommandLineAction
        {
            Command = git,
            Arguments = $"clone {PicoSDKRules.Instance.SDKURL} {QuoteArgument(reference.DirectoryName)} -b {QuoteArgument(version)}",
            WorkingDirectory = PicoSdkBaseDirectory
        }));
        actions.Add(new ActionStep("Updating submodules ...", new CommandLineAction
        {
            Command = git,
            Arguments = "submodule update --init",
            WorkingDirectory = Path.Combine(PicoSdkBaseDirectory, reference.DirectoryName)
        }));
        actions.Add(new ActionStep("Cloning examples...", new CommandLineAction
        {
            Command = git,
            Arguments = $"clone {PicoSDKRules.Instance.ExamplesURL} {PicoSDKRules.Instance.ExamplesSubdirectory} -b "
                        + QuoteArgument(String.Format(PicoSDKRules.Instance.ExampleTagFormat, version)),
            WorkingDirectory = Path.Combine(PicoSdkBaseDirectory, reference.DirectoryName)
        }));

        ProgramRunner.InstallPackages(actions, "Cloning a Raspberry Pi Pico SDK",
            "Failed to clone SDK",
            true, GitPathLocator.ReportError, null);
        AddCheckout(reference);
    }

    public static void InstallSdkFromPackage(DownloadablePackageCatalog.BSPSummary bsp)
    {
        var job = bsp.ToInstallationJob(null);
        var reference = new PicoSDKReference { Source = PicoSDKSource.Package, Version = bsp.PackageVersion };
        // The package is unpacked at the base directory plus DirectoryName, so the location-less
        // record added afterwards points at it.
        job.TargetDirectory = Path.Combine(PicoSdkBaseDirectory, reference.DirectoryName);
        PackageInstaller.InstallPackages(new List<PackageInstaller.PackageInstallJob> { job }, false);
        AddCheckout(reference);
    }

    public static void ReadSdkVersionFromFolder(string dir)
    {
        var file = Path.Combine(dir, PicoSDKRules.Instance.VersionFile);
        var dict = new Dictionary<string, string>();
        if (!File.Exists(file))
            throw new FileNotFoundException("Missing " + file);
        // Each line matching VersionAssignment contributes a name (group 1) and a value (group 2);
        // a later assignment to the same name overwrites an earlier one.
        foreach (var l in File.ReadAllLines(file))
        {
            var m = PicoSDKRules.Instance.VersionAssignment.Match(l);
            if (m.Success)
                dict[m.Groups[1].Value] = m.Groups[2].Value;
        }

        string version = VariableExpander.Expand(PicoSDKRules.Instance.VersionFormat,
            VariableExpander.DollarParenSyntax, dict, null, null);
        // Any '$' left after expanding the $(...) variables in VersionFormat means a variable was
        // not found in the file.
        if (version.Contains('$'))
            throw new Exception("Failed to extract version from " + file);
        // The folder is recorded as a Manual source at its given path, outside the base directory.
        AddCheckout(new PicoSDKReference { Version = version, Source = PicoSDKSource.Manual }, dir);
    }
}

/*
 * Supplies the PicoSDK toolchain. The provider stores its base directory in the common tool
 * settings and loads its rules from PicoSDK.xml. It hands out a managed toolchain that has no
 * fixed location and takes Ninja from the base directory. FindEmbeddedSdk maps a project's
 * embedded SDK reference to a single installed SDK, first by version and then by subdirectory
 * hint. The static helpers return null for this toolchain where callers would otherwise read a
 * toolchain directory or location.
 */
using Microsoft.Win32;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System;
using System.IO;
using System.Linq;
using VendorSDKManager.Backend.PicoSDK;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.NewToolchainEngine.Hardcoded;
using VisualGDB.Backend.NewToolchainEngine.Hardcoded.Environment;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Tools;
using VisualGDB.Utils;
using VisualGDBExtensibility;

public partial class PicoSdkToolchainProvider : ManagedToolchainBase
{
    /// <summary>
    /// The cast assumes the catalog's PicoSdkTools object is this provider type; any other type
    /// throws an InvalidCastException.
    /// </summary>
    public static PicoSdkToolchainProvider Instance => (PicoSdkToolchainProvider)AppHost.FrameworkCatalog.PicoSdkTools;

    private class BaseDirectorySettings : BaseDirectorySetting
    {
        public string BaseDirectory
        {
            get => AppHost.ActionRunner.Settings.Common.Tools.PicoSDKBaseDirectory;
            // Assigning the base directory saves the settings immediately.
            set { AppHost.ActionRunner.Settings.Common.Tools.PicoSDKBaseDirectory = value; AppHost.ActionRunner.Settings.Save(); }
        }
    }

    /// <summary>
    /// A single version match wins outright. Otherwise the hint picks among matches: two SDKs with
    /// Description 2.1.0 under base\a and base\b, with the hint "b", return the second. If no hint
    /// matches, the first match is returned, and if no SDK has the version, the method throws.
    /// </summary>
    public ToolchainBase.EmbeddedSdkInfo FindEmbeddedSdk(PicoSDKReference reference)
    {
        if (reference.Source != PicoSDKSource.Embedded)
            throw new Exception("Project using built-in PicoSDK toolchain should reference PicoSDKs from it");
        var items = GetAllSDKs().OfType<ToolchainBase.EmbeddedSdkInfo>().ArrayWhere(i => i.Description == reference.Version);
        if (items.Length == 1)
            return items[0];
        var match = items.FirstOrDefault(i => PathUtil.GetRelativePath(BaseDirectory, i.DisplayName, PathUtil.PathSemanticsOptions.Normalize, PathSemanticsFlags.Default) == reference.SubdirectoryHint);
        return match ?? items.FirstOrDefault() ?? throw new Exception("Unknown PicoSDK:" + reference);
    }

    public override ManagedToolchain GetManagedToolchain()
    {
        return new PicoSdkManagedToolchain(this);
    }

    public partial class PicoSdkManagedToolchain : ManagedToolchain, IEnvironmentModifierToolchain
    {
        private readonly PicoSdkToolchainProvider m_Parent;

        public PicoSdkManagedToolchain(PicoSdkToolchainProvider parent)
        {
            m_Parent = parent;
        }

        public override string UniqueID => DynamicPicoSdkKey;
        public override string Name => "PicoSDK toolchain";
        public override bool IsDeletable => false;
        public override string UserFriendlyTarget => "arm-none-eabi / riscv32-unknown-elf";

        /// <summary>
        /// The compilers come from the SDK's own environment (PICO_TOOLCHAIN_PATH, see
        /// BuildCMakeEnvironment), so there is no single toolchain directory.
        /// </summary>
        public override string Location => null;

        public override VisualGDB.Wizard.Toolchains.ToolchainDefinition ComputedToolchain => new VisualGDB.Wizard.Toolchains.ToolchainDefinition(false) { UniqueID = UniqueID, Name = Name, Ninja = LoadNinja(m_Parent.BaseDirectory) };

        public override ToolchainIconType Icon => ToolchainIconType.PicoSDK;
        public override string DetailLine => "Includes ARM and RISC-V toolchains";

        private static string LoadNinja(string baseDir)
        {
            // Only the primary platform gets an .exe suffix on the Ninja executable.
            string ninjaExt = Platform2.IsPrimaryPlatform ? ".exe" : "";

            string prebuiltDir = Path.Combine(baseDir, "ninja");
            if (!Directory.Exists(prebuiltDir))
                return null;
            // Every subfolder of "ninja" that holds a Ninja executable is a candidate; the folder
            // names are sorted in descending order with VersionComparer and the first is used.
            var platforms = Directory.GetDirectories(prebuiltDir).Where(i => File.Exists(Path.Combine(i, "ninja" + ninjaExt))).Select(Path.GetFileName).ToList();
            if (platforms.Count == 0)
                return null;
            var platform = platforms.OrderByDescending(i => i, new VersionComparer(false)).First();
            return Path.Combine(prebuiltDir, platform, "ninja" + ninjaExt);
        }
    }

    public static string GetPicoSdkPath(ToolchainInfo toolchain)
    {
        // Returns null for a null toolchain or a PicoSDK toolchain; any other toolchain gives its
        // ToolchainDirectory.
        if (toolchain?.Identity is PicoSdkManagedToolchain)
            return null;
        return toolchain?.ToolchainDirectory;
    }

    public static string GetToolchainLocation(ManagedToolchain toolchain)
    {
        // Returns null for the PicoSDK toolchain, matching its null Location; a null toolchain
        // also gives null.
        if (toolchain is PicoSdkManagedToolchain)
            return null;
        return toolchain?.Location;
    }

    /// <summary>
    /// Wires in the host settings, the settings-backed base directory, and the PicoSDK.xml rules
    /// resource exposed as PicoSDKRulesBase.
    /// </summary>
    public PicoSdkToolchainProvider() : base(new BspManager.HostSettings(), new BaseDirectorySettings(), TypeAdapters.Upcast<PicoSDKRulesBase, PicoSDKRules>(new XmlResource<PicoSDKRules>(new string[] { "PicoSDK.xml" })))
    {

    }
}

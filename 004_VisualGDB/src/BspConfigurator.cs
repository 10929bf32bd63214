/*
 * Builds a configured MCU around a BSP made on the fly from a toolchain, so a project can be set
 * up without a real package. CreateConfiguredMcu first calls CreateBSPOverride, which synthesizes
 * a BSP from the toolchain, gives it a target and package ID, picks its directory and fills in its
 * system variables. It then wraps that BSP with the given MCU and the properties read through
 * PropertyDictionary.ReadPropertyDictionary.
 */
using BSPEngine;
using System.IO;

internal class BspConfigurator
{
    public const string DefaultBspId = "com.visualgdb.bsp.in-place";

    public static LoadedBSP.ConfiguredMCU CreateConfiguredMcu(MCU providedMCU, LoadedToolchain toolchain, PropertyDictionary properties, string bspDir, string makFileName,
        string packageId = null, string originatingBSP = null)
    {
        var override_ = CreateBSPOverride(toolchain, bspDir, makFileName, packageId);
        // A null originatingBSP leaves whatever value the synthesized BSP already holds.
        if (originatingBSP != null)
            override_.OriginatingBSP = originatingBSP;
        var bsp = new LoadedBSP.ConfiguredMCU(
            new LoadedBSP.LoadedMCU {
                BSP = override_,
                ExpandedMCU = providedMCU,
                MCUDefinitionFile = providedMCU?.MCUDefinitionFile,
            },
            PropertyDictionary.ReadPropertyDictionary(properties));

        return bsp;
    }

    static LoadedBSP CreateBSPOverride(LoadedToolchain toolchain, string bspDir, string makFileName, string packageId = null)
    {
        var bsp = LoadedBSP.SynthesizeForToolchain(toolchain);
        // A null toolchain or target ID falls back to "arm-eabi", and a null packageId falls back
        // to DefaultBspId.
        bsp.BSP = new BoardSupportPackage { GNUTargetID = toolchain?.Toolchain?.GNUTargetID ?? "arm-eabi", PackageID = packageId ?? DefaultBspId };
        // An empty bspDir uses the toolchain directory, or "." with no toolchain. Otherwise
        // backslashes become forward slashes, so "C:\bsp" becomes "C:/bsp".
        if (string.IsNullOrEmpty(bspDir))
            bsp.Directory = toolchain?.Directory ?? ".";
        else
            bsp.Directory = bspDir.Replace('\\', '/');

        // This is set after Directory, so SYS:BSP_ROOT gets the normalized path.
        bsp.SystemVariables["SYS:BSP_ROOT"] = bsp.Directory;
        bsp.SystemVariables["SYS:BSP_ID"] = bsp.BSP.PackageID;
        if (toolchain != null)
        {
            bsp.SystemVariables["SYS:TOOLCHAIN_ROOT"] = toolchain.Directory;
            var tcBin = toolchain.Toolchain?.BinaryDirectory;
            // SYS:TOOLCHAIN_BIN is set only when the toolchain names a binary directory, joined
            // onto the toolchain root.
            if (tcBin != null)
                bsp.SystemVariables["SYS:TOOLCHAIN_BIN"] = Path.Combine(toolchain.Directory, tcBin);
        }

        bsp.SystemVariables["SYS:EFP_BASE"] = AppHost.FrameworkCatalog.Directories.EFPBase;
        bsp.SystemVariables["SYS:TESTFW_BASE"] = AppHost.FrameworkCatalog.Directories.TestFWBase;
        bsp.BSP.GeneratedMakFileName = makFileName;
        return bsp;
    }

    public BspConfigurator()
    {
    }
}

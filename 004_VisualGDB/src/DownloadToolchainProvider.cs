/*
 * Offers a "Download more toolchains" entry that opens the package manager filtered to toolchains
 * of the given type.
 */
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.WPF;
using VisualGDB.Interfaces.Plugins;

public class DownloadToolchainProvider : BasicToolchainProviderBase
{
    readonly ToolchainType _type;

    /// <summary>
    /// A null description adds nothing, giving "Download more toolchains..."; any other text is
    /// appended with no separator.
    /// </summary>
    public DownloadToolchainProvider(ToolchainType type, string description = null)
        : base(ToolchainProviderIcon.Download, "Download more toolchains" + description + "...")
    {
        this._type = type;
    }

    public override ToolchainKey Run()
    {
        AppHost.ShowDialog(new PackageManagerWindow(null, FixedPackageFilter.Toolchains, _type));
        // The default key is returned whatever the dialog does.
        return default(ToolchainKey);
    }
}

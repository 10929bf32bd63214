/*
 * Wraps a loaded BSP toolchain so it can be saved by turning it into a managed toolchain, linking
 * it under local app data and returning its key.
 */
namespace VisualGDB.WPF.Wizards.Toolchains
{
    public class ImportedBSPToolchainContainer : IImportedToolchainContainer
    {
        public ImportedBSPToolchainContainer(BSPEngine.LoadedToolchain toolchain, bool isUntested)
        {
            MutableToolchain = toolchain;
            _IsUntested = isUntested;
        }

        public BSPEngine.LoadedToolchain MutableToolchain { get; }

        /// <summary>
        /// Each call builds a new managed wrapper around the same loaded toolchain and creates its
        /// link before the key is returned.
        /// </summary>
        public BSPEngine.ToolchainKey Save(bool toolchainEdited)
        {
            VisualGDB.Backend.NewToolchainEngine.ManagedToolchain finalToolchain = new VisualGDB.Backend.NewToolchainEngine.ManagedToolchain(MutableToolchain);
            finalToolchain.CreateLinkUnderLocalAppData(false);
            return finalToolchain.Key;
        }

        private bool _IsUntested;
    }
}

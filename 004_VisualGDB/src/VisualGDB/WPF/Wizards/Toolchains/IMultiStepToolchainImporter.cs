/*
 * Multi-step toolchain import: an importer loads a selected file into a token, the token imports
 * the toolchain, and its container saves it and returns a key.
 */
using BSPEngine;

namespace VisualGDB.WPF.Wizards.Toolchains
{
    public interface IImportableToolchainToken
    {
        string ExistingDefinitionFile { get; }
        void ImportToolchain();
        IImportedToolchainContainer Toolchain { get; }
    }

    public interface IImportedToolchainContainer
    {
        ToolchainKey Save(bool toolchainEdited);
    }

    public interface IMultiStepToolchainImporter
    {
        string Filter { get; }
        IImportableToolchainToken Load(string pathFromFileSelector);
    }
}

/*
 * Toolchain import contracts: one loads from a file chosen with a filter, another saves and
 * returns a key.
 */
namespace VisualGDB.WPF.Wizards
{
    public interface IImportedToolchainContainer
    {
        BSPEngine.ToolchainKey Save(bool toolchainEdited);
    }

    public interface IMultiStepToolchainImporter
    {
        string Filter { get; }
        IImportableToolchainToken Load(string pathFromFileSelector);
    }
}

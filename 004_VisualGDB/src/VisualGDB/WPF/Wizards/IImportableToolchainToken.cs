/*
 * Declares an importable toolchain with its existing definition file, an import action and the
 * imported toolchain container.
 */
using System.Windows;
using System.Windows.Threading;

namespace VisualGDB.WPF.Wizards
{
    public interface IImportableToolchainToken
    {
        string ExistingDefinitionFile { get; }
        void ImportToolchain();
        IImportedToolchainContainer Toolchain { get; }
    }

}

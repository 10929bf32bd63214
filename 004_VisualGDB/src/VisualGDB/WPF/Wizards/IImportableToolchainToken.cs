using ZalmeZa.GUI.Common;
using ZalmeZa.Misc;
using ZalmeZa.Common;
using System.Windows;
using ZalmeZa.Linux;
using System.Windows.Threading;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.GUI.Portable;
using ZalmeZa.Extensibility.Linux;
using VisualGDB.GUI.Wpf.Wizards.Linux;

namespace VisualGDB.WPF.Wizards
{
    /// <summary>
    /// Shows whether a definition file already exists for the toolchain and lets the caller import
    /// it. After import, the toolchain is reached through Toolchain.
    /// </summary>
    public interface IImportableToolchainToken
    {
        string ExistingDefinitionFile { get; }
        void ImportToolchain();
        IImportedToolchainContainer Toolchain { get; }
    }

}

using System;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Toolchains
{
    /// <summary>
    /// A toolchain that the user imported by its files and that is kept as a definition of its
    /// programs (CustomToolchain.xml): on this computer beside the toolchain as well, so that the
    /// next import from there finds it.
    /// </summary>
    public class ImportedCustomToolchainContainer : IImportedToolchainContainer
    {
        readonly RemoteHostSettings _Host;
        readonly TextValue _Location;
        readonly bool _IsNew;

        public ImportedCustomToolchainContainer(CustomToolchain toolchain, RemoteHostSettings host, TextValue location, bool isNew)
        {
            MutableToolchain = toolchain;
            _Host = host;
            _Location = location;
            _IsNew = isNew;
        }

        public CustomToolchain MutableToolchain { get; }

        /// <summary>
        /// Records the toolchain under the user's local application data (where the toolchain
        /// list finds it) and, for a new or edited definition of a toolchain on this computer,
        /// writes CustomToolchain.xml into its folder; a folder that cannot be written to is left
        /// as it is.
        /// </summary>
        public ToolchainKey Save(bool toolchainEdited)
        {
            if ((_IsNew || toolchainEdited) && !RemoteHostSettings.IsValid(_Host) && Directory.Exists(_Location.Primary))
            {
                try
                {
                    XmlTools.SaveObject(MutableToolchain, Path.Combine(_Location.Primary, "CustomToolchain.xml"));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }

            var toolchain = new ManagedToolchain(MutableToolchain);
            toolchain.CreateLinkUnderLocalAppData(true);
            return toolchain.Key;
        }
    }
}

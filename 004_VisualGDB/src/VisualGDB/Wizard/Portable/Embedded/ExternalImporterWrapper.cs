using System.IO;
using BSPEngine;
using Dravidor.GUI.Portable.Services;

namespace VisualGDB.Wizard.Portable.Embedded
{
    /// <summary>
    /// An SDK importer as the embedded wizard's device page offers it: asked to run, it lets the
    /// user pick the vendor's SDK and has the importer make a BSP of it in the packages folder (the
    /// page then scans the installed packages again).
    /// </summary>
    public class ExternalImporterWrapper
    {
        public readonly ISDKImporter Importer;

        public ExternalImporterWrapper(ISDKImporter importer)
        {
            Importer = importer;
        }

        public string Name => Importer.CommandName ?? Importer.Name;

        public override string ToString() => Name;

        class ImportHost : ISDKImportHost
        {
        }

        /// <summary>
        /// False when the user cancels the selection or the importer makes no BSP. An importer
        /// with an open-file filter asks for a file of the SDK; one without, for its folder.
        /// </summary>
        public bool Run(PortableGUIService service)
        {
            var dialogs = (service ?? AppHost.GUIService).CommonDialogs;
            string title = "Locate " + Importer.Name;
            ImportedSDKLocation location;
            if (Importer.OpenFileFilter != null)
            {
                string file = dialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, title, Importer.OpenFileFilter));
                if (file == null)
                    return false;
                location = new ImportedSDKLocation { Directory = Path.GetDirectoryName(file), OriginallySelectedFile = file };
            }
            else
            {
                string dir = dialogs.ShowOpenFolderDialog(title, null);
                if (dir == null)
                    return false;
                location = new ImportedSDKLocation { Directory = dir };
            }

            var sdk = Importer.GenerateBSPForSDK(location, new ImportHost());
            if (sdk.Directory == null)
                return false;
            // The made BSP is loaded with the installed ones from now on (under the importer's target).
            AppHost.FrameworkCatalog.RegisterImportedBsp(Importer.Target, sdk.BSPID, sdk.Directory);
            return true;
        }
    }
}

/*
 * Declares two path-holding structs and an importer interface whose GenerateBSPForSDK takes an
 * ImportedSDKLocation plus a host and returns an ImportedExternalSDK pairing a directory with a
 * BSP ID.
 */
using System.IO;

namespace BSPEngine
{
	/// <summary>
	/// A reference to an externally imported SDK.
	/// </summary>
    public struct ImportedExternalSDK
    {
        public string Directory;
        public string BSPID;
    }

    public struct ImportedSDKLocation
    {
        public string Directory;
        public string OriginallySelectedFile;
    }


    public interface ISDKImporter
    {
        string Name { get; }
        string UniqueID { get; }
        string CommandName { get; }
        string OpenFileFilter { get; }
		string Target { get; }

        ImportedExternalSDK GenerateBSPForSDK(ImportedSDKLocation location, ISDKImportHost host);

	    bool IsCompatibleWithToolchain(LoadedToolchain toolchain);
    }
}

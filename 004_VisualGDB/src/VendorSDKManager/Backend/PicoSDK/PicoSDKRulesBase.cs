using System.IO;
using System.Linq;
using MeldeTia;
using VendorSDKManager.ESPIDF;

namespace VendorSDKManager.Backend.PicoSDK
{
	/// <summary>
	/// The PicoSDK rules file (PicoSDK.xml): the tools that PicoSDK projects need and where they are
	/// downloaded from, where the examples and the OpenOCD builds are, and how an SDK's version is
	/// found.
	/// </summary>
	public class PicoSDKRulesBase
	{
		public AuxiliaryTool[] AuxiliaryTools;
		public DownloadableTool[] DownloadableTools;
		public SDKVersionDetector VersionDetection;
		public string ExamplesURL;
		public string ExamplesSubdirectory;
		public string OpenOCDSubdirectory;
		/// <summary>
		/// "regex=>format": the groups of the regex matched on the extension data version fill the
		/// format, giving the URL its data files are under.
		/// </summary>
		public string ExtensionDataURLBase;
		public string ExtensionDataVersion;
		/// <summary>
		/// Matches the tags of the tool releases; the primary group is the SDK version they are for.
		/// </summary>
		public SerializableRegex ToolReleaseTagRegex;
		/// <summary>
		/// The devices that a board header can name: the first whose regex matches a line of the
		/// board's header is the board's device; one without a regex gives the SVD file to fall
		/// back on.
		/// </summary>
		public PicoDeviceReference[] Devices;

		/// <summary>
		/// A device of the SDK's boards: the regex that recognizes it in a board header, its SVD file
		/// (relative to the SDK directory) and the device ID that projects on it get.
		/// </summary>
		public struct PicoDeviceReference
		{
			public SerializableRegex ConfigFileRegex;
			public string SVDFile;
			public string DeviceID;
		}

		/// <summary>
		/// A value that differs between the host platforms.
		/// </summary>
		public struct PlatformDependentCollection<T>
		{
			public T Windows;
			public T Linux;
			public T MacOS;

			public T EffectiveValue
			{
				get
				{
					switch (Platform2.CurrentPlatform)
					{
						case SessionState.Started:
							return Linux;
						case SessionState.Stopped:
							return MacOS;
						default:
							return Windows;
					}
				}
			}
		}

		/// <summary>
		/// A tool installed in its own directory under the base directory, one subdirectory a version.
		/// </summary>
		public class RunnableTool
		{
			public string DirectoryName;
			/// <summary>
			/// The main executable, relative to a version directory.
			/// </summary>
			public string MainExe;

			/// <summary>
			/// The names of the version directories that hold the main executable, newest first;
			/// null when the tool's directory does not exist.
			/// </summary>
			public string[] GetOrderedMatchingSubdirs(string baseDirectory)
			{
				string dir = Path.Combine(baseDirectory, DirectoryName);
				if (!Directory.Exists(dir))
					return null;
				return Directory.GetDirectories(dir)
					.Where(d => MainExe == null || File.Exists(Path.Combine(d, MainExe)))
					.Select(d => Path.GetFileName(d))
					.OrderByDescending(n => n, new VersionComparer(false))
					.ToArray();
			}
		}

		/// <summary>
		/// A tool of a fixed version, downloaded from a URL for each platform.
		/// </summary>
		public class AuxiliaryTool : RunnableTool
		{
			public string Version;
			public PlatformDependentCollection<string> URLs;

			public AuxiliaryTool Clone() => (AuxiliaryTool)MemberwiseClone();
		}

		/// <summary>
		/// A tool taken from the releases of a GitHub repository (RepoName), or of the PicoSDK tools
		/// repository when it has none; FileNameRegexes pick the release file for each platform.
		/// </summary>
		public class DownloadableTool : RunnableTool
		{
			public string RepoName;
			public PlatformDependentCollection<SerializableRegex> FileNameRegexes;
			public bool StripFirstPathComponent;
		}
	}
}

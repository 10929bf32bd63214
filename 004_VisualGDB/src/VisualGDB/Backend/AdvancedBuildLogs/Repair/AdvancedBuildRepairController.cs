using System.Collections.Generic;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	/// <summary>
	/// The analysis of a failed build's errors for fixes it can offer (LibraryResolver and the
	/// FixableBuildErrors actions).
	/// </summary>
	public class AdvancedBuildRepairController
	{
		/// <summary>
		/// What the analysis found out about toolchains, kept from one build to the next of the
		/// same solution (BuildLogManager hands it on with each summary and drops it in ClearAll).
		/// </summary>
		public class Cache
		{
			public readonly Dictionary<HostDirectoryKey, CachedToolchainContext> ToolchainCache = new Dictionary<HostDirectoryKey, CachedToolchainContext>();

			/// <summary>
			/// A toolchain folder on a host ("" for this machine).
			/// </summary>
			public struct HostDirectoryKey
			{
				public string Host;
				public string Location;
			}

			public class CachedToolchainContext
			{
				/// <summary>
				/// The folders the toolchain's linker searches for libraries; null when they could
				/// not be queried.
				/// </summary>
				public string[] LibraryDirectories;
			}
		}
	}
}

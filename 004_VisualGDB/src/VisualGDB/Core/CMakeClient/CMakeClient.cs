/*
 * Plain data holders for CMake instance status, resource directory references and debug-only
 * targets.
 */
using ZalmeZa.Commands;

namespace VisualGDB.Core.CMakeClient
{
	public struct CMakeInstanceInfo
	{
		public RemoteHostSettings RemoteHost;
		public string CMakePath;
		public string[] ErrorDetails;
		public CommandLineAction CMakeAction;
		public string ExtraStatus;

		public bool IsSameInstance(CMakeInstanceInfo? right)
		{
			// Two instances match when the host settings and CMake path agree. Error details,
			// action and status are ignored, and a null argument never matches.
			return right.HasValue && RemoteHostSettings.AreEqual(RemoteHost, right.Value.RemoteHost) && CMakePath == right.Value.CMakePath;
		}
	}

	public class ResourceDirectoryReference
	{
		public string Name { get; set; }
		public string RelativePath { get; set; }
		public string FileMasks { get; set; }
		public bool IncludeSubdirectories { get; set; } = true;
	}

	public class DebugOnlyTarget
	{
		public string Path;
	}
}

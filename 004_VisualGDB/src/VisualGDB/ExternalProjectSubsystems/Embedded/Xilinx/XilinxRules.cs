using MeldeTia;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
	/// <summary>
	/// The Vitis rules file (XilinxRules.xml): how the generated Vitis makefiles, project paths and
	/// XSCT messages are recognized, and how a BSP makefile is patched to rebuild through XSCT.
	/// </summary>
	public class XilinxRules
	{
		static readonly XmlResource<XilinxRules> Resource = new XmlResource<XilinxRules>("XilinxRules.xml");

		public static XilinxRules Instance => Resource.Value;

		/// <summary>
		/// A line of a BSP makefile naming the compiler; group 1 is its executable name.
		/// </summary>
		public SerializableRegex CompilerReference;

		/// <summary>
		/// A BSP library directory name with its version (group 1: name, group 2: version with '_'
		/// for '.').
		/// </summary>
		public SerializableRegex LibraryWithVersion;

		public string PSInitFileMask;

		/// <summary>
		/// Wraps a workspace-relative path into the Eclipse form; EclipseRelativePath gives it back
		/// in group 1.
		/// </summary>
		public string EclipseRelativePathFormat;
		public SerializableRegex EclipseRelativePath;

		public CPURule[] CPURules;

		/// <summary>
		/// An XSCT output line saying that the workspace is locked or invalid.
		/// </summary>
		public SerializableRegex InvalidWorkspaceError;

		/// <summary>
		/// Files of a BSP processor directory that show the BSP was built.
		/// </summary>
		public string[] CommonBSPLibraries;

		public string BSPPatchComment;
		public SerializableRegex PrimaryBSPTarget;
		public string BSPRebuildCommand;
		public string BSPRebuildTarget;

		/// <summary>
		/// The toolchain target used for the CPUs whose name matches Regex.
		/// </summary>
		public class CPURule
		{
			public SerializableRegex Regex;
			public string ToolchainTarget;
		}
	}
}

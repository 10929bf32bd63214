using System.Linq;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend
{
	/// <summary>
	/// A file that building a part of a Vitis workspace makes (an app's ELF file, a BSP library):
	/// the name it is reported under and its full path.
	/// </summary>
	public class BuildArtifact
	{
		public string Title;
		public string Path;

		/// <summary>
		/// The files it is made from (sources, headers, linker script).
		/// </summary>
		public string[] Inputs = new string[0];

		/// <summary>
		/// The command that builds it without XSCT (make in the directory of the makefiles that
		/// Vitis generated for it; with "clean" appended, it cleans it); null for a file that only
		/// XSCT builds.
		/// </summary>
		public ZalmeZa.Commands.CommandLineAction BuildCommand;

		/// <summary>
		/// The makefiles that Vitis generated to build it; null when it has none.
		/// </summary>
		public string[] Makefiles;

		/// <summary>
		/// Whether the generated makefiles are there (so that make can build or clean it).
		/// </summary>
		public bool HasMakefiles() => Makefiles != null && Makefiles.All(System.IO.File.Exists);
	}
}

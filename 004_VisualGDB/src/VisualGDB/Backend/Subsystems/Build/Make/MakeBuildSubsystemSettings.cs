using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.Make
{
	/// <summary>
	/// The build settings of a project built by its own Makefile: which Makefile, which of its
	/// configurations (the per-configuration flags file beside it, e.g. debug.mak for Debug) and
	/// how make is started. The XML type name keys saved project files; keep it stable.
	/// </summary>
	[XmlType("com.visualgdb.build.make")]
	public class MakeBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
	{
		/// <summary>
		/// The Makefile, relative to the project's source directory (e.g. "Makefile").
		/// </summary>
		public string MakeFilePathRelativeToSourceDir;
		public string MakeConfigurationName;
		/// <summary>
		/// The make command; null runs the toolchain's make (or make from PATH).
		/// </summary>
		public CommandLineAction MakeCommandTemplate;
	}
}

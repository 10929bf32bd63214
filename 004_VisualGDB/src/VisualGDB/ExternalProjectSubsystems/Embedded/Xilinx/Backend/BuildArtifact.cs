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
	}
}

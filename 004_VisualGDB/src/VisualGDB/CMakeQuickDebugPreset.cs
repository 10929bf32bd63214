namespace VisualGDB
{
	/// <summary>
	/// A CMake script debugged without a project (the Debug via CMake command): the host that runs
	/// CMake, here when not valid.
	/// </summary>
	public class CMakeQuickDebugPreset : BSPEngine.XmlTools.SerializableObjectWithFileNameTracking
	{
		public ZalmeZa.Commands.RemoteHostSettings RemoteHost;
		/// <summary>
		/// The CMake run that is debugged: cmake with its arguments, in the build directory.
		/// </summary>
		public ZalmeZa.Commands.CommandLineAction Action;
	}
}

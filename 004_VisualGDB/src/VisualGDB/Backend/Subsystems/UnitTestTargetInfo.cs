namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// One executable of a project that holds unit tests.
	/// </summary>
	public class UnitTestTargetInfo
	{
		public string RawPath;

		/// <summary>
		/// Appended to the project's name to name this target's test container file.
		/// </summary>
		public string Suffix;
	}
}

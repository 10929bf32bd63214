namespace BSPEngine
{
	/// <summary>
	/// The description (sample.xml) of a sample project in a BSP's samples folder.
	/// </summary>
	public class EmbeddedProjectSample
	{
		public string Name;
		/// <summary>
		/// The IDs of the frameworks the sample must be built with.
		/// </summary>
		public string[] RequiredFrameworks;
		/// <summary>
		/// Keeps the sample's C sources as C when a C++ project is made from it.
		/// </summary>
		public bool DoNotUpgradeCToCpp;
	}
}

namespace BSPEngine
{
	/// <summary>
	/// An outside program that a reconfigurable importer runs (a code generator or a vendor
	/// configurator). The location the user browsed to is saved under ID in the importer's settings
	/// key; Name and Filter title and filter the file dialog that asks for it.
	/// </summary>
	public abstract class ProjectReconfigurationTool
	{
		public string ID;
		public string Name;
		public string Filter;
		public IReconfigurableProjectImporter Importer;

		/// <summary>
		/// The location found without asking the user, or null. It may throw; the host then lets
		/// the user browse for the file.
		/// </summary>
		public abstract string TryDetectLocation(IBasicGUIService gui);
	}
}

namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// A file operation that a project model announces to the IDE before it runs it: the files it
	/// touches, and for a rename the file's new path.
	/// </summary>
	public class OperationWithCustomAutosave
	{
		public FileOperationKind Operation;
		public string[] Files;
		public string NewFile;

		/// <summary>
		/// The file being renamed (the first of Files).
		/// </summary>
		public string OldFile() => Files[0];
	}
}

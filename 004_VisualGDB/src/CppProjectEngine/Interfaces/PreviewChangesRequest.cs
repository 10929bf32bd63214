namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// A rename that the user previews before it is applied (ICppProjectServiceHost.PreviewChangesInteractively):
	/// the entity's old display name, its short name before and after the rename, the references
	/// found (RenameContext) and the code sense of the file where the rename started.
	/// </summary>
	public class PreviewChangesRequest
	{
		public string OldUserFriendlyName;
		public string OldShortName;
		public string NewShortName;
		public RenameContext References;
		public EditorContext Backend;
	}
}

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// A rename that the user previews before it is applied (ICppProjectServiceHost.PreviewChangesInteractively):
	/// the entity's old display name, and its short name before and after the rename. The host's
	/// preview also reads the found references and the source file's backend, whose types no part
	/// holds yet.
	/// </summary>
	public class PreviewChangesRequest
	{
		public string OldUserFriendlyName;
		public string OldShortName;
		public string NewShortName;
	}
}

namespace Dravidor.Editor.DataModel
{
	/// <summary>
	/// The button that the host places on an editor for AI edits of the document
	/// (ICppProjectServiceHost.CreateStructuredEditButton); the code sense only holds it.
	/// </summary>
	public interface StructuredEditButton
	{
	}
}

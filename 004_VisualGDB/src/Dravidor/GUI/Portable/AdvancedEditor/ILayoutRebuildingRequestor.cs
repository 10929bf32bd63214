namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public interface ILayoutRebuildingRequestor
	{
		/// <summary>
		/// Makes the editor lay all its lines out again.
		/// </summary>
		void InvalidateEditorLayout();
	}
}

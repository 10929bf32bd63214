namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// One layout pass over the whole document, as element sources see it when the pass begins.
	/// </summary>
	public interface IDocumentLayoutBuildingContext
	{
		int AutoScrollDelta { get; }
		bool WrapLines { get; }
		bool HasLineLinkedOverlay { get; }
	}
}

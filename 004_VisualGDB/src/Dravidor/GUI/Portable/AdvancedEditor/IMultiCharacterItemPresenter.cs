namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// An inline presenter that covers several characters, so a caret can stand inside it.
	/// </summary>
	public interface IMultiCharacterItemPresenter : IMeasureablePresenter
	{
		int LengthInCharacters { get; }
		double CharOffsetToPixels(int columnOffset);
		/// <summary>
		/// The character boundary nearest to x (relative to the presenter).
		/// </summary>
		int ComputeColumnDelta(double x);
	}
}

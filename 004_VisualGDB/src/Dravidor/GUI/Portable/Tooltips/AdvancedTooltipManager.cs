namespace Dravidor.GUI.Portable.Tooltips
{
	/// <summary>
	/// The tooltips of an editor document. While an interactive tooltip is open, BlockTextEditing
	/// is set, and the editor ignores clicks other than the left button.
	/// </summary>
	public class AdvancedTooltipManager
	{
		public bool BlockTextEditing { get; set; }
	}
}

namespace GardaTec.Graphs
{
	/// <summary>
	/// Draws a series as straight lines between its points; LinearGraphRendererConfigurator edits it.
	/// </summary>
	public class LinearGraphRenderer
	{
	}
}

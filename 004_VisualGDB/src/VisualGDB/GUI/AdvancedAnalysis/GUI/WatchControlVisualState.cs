/*
 * The three visual states of a watch control: active, inactive and not initialized.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
	public enum WatchControlVisualState
	{
		Active,
		Inactive,
		NotInitialized
	}
}

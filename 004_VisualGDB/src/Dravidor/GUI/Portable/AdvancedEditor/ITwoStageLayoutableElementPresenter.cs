namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A line element that places itself once all inline elements of its line are positioned
	/// (after the first stage of the line layout).
	/// </summary>
	public interface ITwoStageLayoutableElementPresenter
	{
		void PerformFinalAdjustments(ILineLayoutBuildingContext context);
	}
}

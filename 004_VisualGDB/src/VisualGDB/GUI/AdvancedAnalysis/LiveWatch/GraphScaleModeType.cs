namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// How the live watch graph scales its plots. Scale modes sort in this order.
	/// </summary>
	public enum GraphScaleModeType
	{
		ScaleToCommonMinMax,
		ScaleToCommonMinMaxAndAlwaysShowZero,
		ScaleIndependently,
		OnSeparateRows,
		Manual,
		Custom,
	}
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	/// <summary>
	/// A plain-text hint shown next to the mouse over a timed view.
	/// </summary>
	public class BasicFloatingHint
	{
		public string Text { get; }

		public BasicFloatingHint(string text)
		{
			Text = text;
		}

		public override string ToString() => Text;
	}
}

/*
 * Describes one indent level: its width, and whether it is written as a tab or as spaces.
 */
namespace MeldeTia.Text
{
	public struct SimpleIndentationSettings
	{
		public int IndentSize;
		public bool InsertTabs;

		public SimpleIndentationSettings(int indentSize, bool insertTabs)
		{
			IndentSize = indentSize;
			InsertTabs = insertTabs;
		}

		/// <summary>
		/// A tab ignores IndentSize; size 4 without tabs gives four spaces.
		/// </summary>
		public string IndentText => InsertTabs ? "\t" : new string(' ', IndentSize);

		public override string ToString() => $"Size={IndentSize}, Mode=" + (InsertTabs ? "Tabs" : "Spaces");
	}
}

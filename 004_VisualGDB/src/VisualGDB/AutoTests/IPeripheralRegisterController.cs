/*
 * Test-facing control of a peripheral register view: filtering, refreshing, row expansion and text
 * search returning IRow.
 */
namespace VisualGDB.AutoTests
{
	public interface IPeripheralRegisterController
	{
		string FilterText { get; set; }
		bool ScopeToFavorites { get; set; }
		void RefreshValues();

		bool IsRowExpanded(int row);
		void ScrollRowIntoView(int row);

		bool AutoRefreshValues { set; }

		IRow FindRowWithText(string path, int startingIndex);
	}
}

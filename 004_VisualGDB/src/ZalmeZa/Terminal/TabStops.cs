using System.Collections.Generic;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The tab stops of a terminal: one every tab width, plus those the program set (ESC H), less
	/// those it cleared (CSI g, CSI 3 g clears all).
	/// </summary>
	public class TabStops
	{
		readonly SortedSet<int> added = new SortedSet<int>();
		readonly HashSet<int> removed = new HashSet<int>();
		bool defaultsCleared;

		bool IsStop(int column, int width)
		{
			if (added.Contains(column))
				return true;
			return !defaultsCleared && width > 0 && column % width == 0 && !removed.Contains(column);
		}

		/// <summary>
		/// The distance from column to the next stop; with no stop to the right, a distance that
		/// takes the cursor to the right edge.
		/// </summary>
		public int GetDistanceToNext(int column, int width)
		{
			int last = defaultsCleared ? (added.Count > 0 ? added.Max : column) : column + width * (removed.Count + 1);
			for (int i = column + 1; i <= last; i++)
				if (IsStop(i, width))
					return i - column;
			return short.MaxValue;
		}

		/// <summary>
		/// The distance from column back to the previous stop, or to column 0.
		/// </summary>
		public int GetDistanceToPrevious(int column, int width)
		{
			for (int i = column - 1; i > 0; i--)
				if (IsStop(i, width))
					return column - i;
			return column;
		}

		public void Set(int column)
		{
			removed.Remove(column);
			added.Add(column);
		}

		public void Clear(int column)
		{
			added.Remove(column);
			removed.Add(column);
		}

		public void ClearAll()
		{
			added.Clear();
			removed.Clear();
			defaultsCleared = true;
		}

		public void Reset()
		{
			added.Clear();
			removed.Clear();
			defaultsCleared = false;
		}
	}
}

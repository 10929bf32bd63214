/*
 * Holds a collapsible region's ID, its zero-based bounds and an optional collapsed flag, and
 * prints the start one-based.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Editor.Auxiliary
{
	public struct CollapsibleRegionState
	{
		public string ID;
		public int StartLine, StartPos;
		public int EndLine, EndPos;
		public bool? IsCollapsed;
		public override string ToString()
		{
			return string.Format("({0}, {1}) => {2}", StartLine + 1, StartPos + 1, IsCollapsed);
		}
	}
}

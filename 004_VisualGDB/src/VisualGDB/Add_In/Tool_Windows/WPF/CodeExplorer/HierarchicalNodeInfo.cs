/*
 * Pairs a tree node's nesting level with its status and derives the node's indentation from the
 * level.
 */
using System.Windows;
using System.Windows.Controls;
using CppProjectEngine.CodeExplorer;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class HierarchicalNodeInfo
	{
		public HierarchicalNodeInfo(int level, HierarchicalNodeStatus status)
		{
			Level = level;
			Status = status;
		}

		public int Level { get; }
		public HierarchicalNodeStatus Status { get; }

		/// <summary>
		/// Indents 16 units per level, with a right margin of 1; level 3 gives a left margin of 48.
		/// </summary>
		public Thickness Margin { get { return new Thickness(Level * 16, 0, 1, 0); } }
	}
}

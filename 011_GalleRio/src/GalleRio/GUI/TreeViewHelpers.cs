/*
 * Data classes for tree items: each ScopeItem is a LeafItem that also holds an array of child
 * items.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalleRio.GUI
{
	public class LeafItem
	{
		public int ImageIndex { get; set; }
		public string Text { get; set; }
		public Object Tag;
	}
	/// <summary>
	/// Actually tree
	/// </summary>
	public class ScopeItem : LeafItem
	{
		/// <summary>
		/// Elements may themselves be ScopeItem instances, so scopes can nest.
		/// </summary>
		public LeafItem[] Leaves { get; set; }
	}
}

/*
 * Event argument types for commands: EmptyEventArgs carries nothing, and ItemsEventArgs carries an
 * index and an item array, both set at construction.
 */
using System;
using System.Windows.Forms;

public abstract class CommandEventArgs : EventArgs
{
	protected CommandEventArgs()
	{
	}

	public class EmptyEventArgs : CommandEventArgs
	{}

	public class ItemsEventArgs : CommandEventArgs
	{
		readonly int m_Index;
        readonly ItemInfo[] m_Items;

		public ItemsEventArgs(int index, ItemInfo[] items)
		{
			m_Index = index;
            m_Items = items;
		}

		public int Index { get { return m_Index; } }
        /// <summary>
        /// Returns the stored array itself, so callers share its elements.
        /// </summary>
        public ItemInfo[] Items { get { return m_Items; } }
	}
}

using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// How the program on the target learns which objects of an RTOS object kind it reports to
	/// real-time watch. With table-based selection the program keeps a vector of object addresses
	/// and the number of its used slots; the debugger writes the watched objects there.
	/// </summary>
	[XmlInclude(typeof(TableBasedSelection))]
	public abstract class RTOSObjectSelectionMode
	{
		public class TableBasedSelection : RTOSObjectSelectionMode
		{
			/// <summary>
			/// The expression of the address vector (its size gives the number of slots).
			/// </summary>
			public string SlotVectorExpression;

			/// <summary>
			/// The variable that holds one past the highest used slot.
			/// </summary>
			public string SlotCountExpression;
		}
	}
}

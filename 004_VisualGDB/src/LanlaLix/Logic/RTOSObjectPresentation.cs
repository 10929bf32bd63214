using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// One way of showing an RTOS object in real-time watch. The first form of an object whose
	/// Expression (with {0} standing for the object's address) evaluates to Value or one of
	/// OtherValues is used; a form without an Expression always matches.
	/// </summary>
	[XmlInclude(typeof(QueuePresentation))]
	[XmlInclude(typeof(OwnedResourcePresentation))]
	public abstract class RTOSObjectPresentation
	{
		public string Expression;
		public string Value;
		public string[] OtherValues;

		/// <summary>
		/// A queue: its fill level is plotted; ValueFormat formats the level ({0}) for the event list.
		/// </summary>
		public class QueuePresentation : RTOSObjectPresentation
		{
			public string Label;
			public string ValueFormat;
		}

		/// <summary>
		/// A resource that one thread owns at a time (a mutex): its owner is shown over time.
		/// SwapTakeAndRelease is set where the RTOS reports the two events the other way round.
		/// </summary>
		public class OwnedResourcePresentation : RTOSObjectPresentation
		{
			public bool SwapTakeAndRelease;
		}
	}
}

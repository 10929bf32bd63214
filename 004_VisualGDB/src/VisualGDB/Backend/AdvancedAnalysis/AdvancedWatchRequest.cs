using System.Xml.Serialization;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// What the user asked to watch. Text is the name shown for the watch and the expression
	/// parsed when no more specific form applies.
	/// </summary>
	[XmlInclude(typeof(RealtimeWatchRequest.ByName))]
	[XmlInclude(typeof(RealtimeWatchRequest.ByThreadName))]
	[XmlInclude(typeof(RealtimeWatchRequest.ByRawSymbolName))]
	[XmlInclude(typeof(RealtimeWatchRequest.ByClangID))]
	public abstract class AdvancedWatchRequest
	{
		[XmlIgnore]
		public abstract string Text { get; }

		public override string ToString() => Text;
	}
}

using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// An event that a debug adapter sent: its name and its body as it arrived.
/// </summary>
public class dap_Event
{
	public string @event;
	public JObject body;

	/// <summary>
	/// Builds the typed event for the known names ("stopped"), the plain one for the others.
	/// </summary>
	public static dap_Event FromMessage(JObject message)
	{
		string name = (string)message["event"];
		JObject body = message["body"] as JObject ?? new JObject();
		if (name == "stopped")
		{
			return new dap_OnStopped
			{
				@event = name,
				body = body,
				reason = (string)body["reason"],
				description = (string)body["description"],
				ThreadID = (int?)body["threadId"],
				HitBreakpointIds = (body["hitBreakpointIds"] as JArray)?.Select(t => (int)t).ToArray(),
			};
		}
		return new dap_Event { @event = name, body = body };
	}

	public override string ToString() => @event;

	public class dap_OnStopped : dap_Event
	{
		/// <summary>
		/// "step", "breakpoint", "exception", "pause", "entry", "goto", ... as the adapter words it.
		/// </summary>
		public string reason;
		public string description;
		/// <summary>
		/// Null when the adapter names no thread.
		/// </summary>
		public int? ThreadID;
		public int[] HitBreakpointIds;

		/// <summary>
		/// The first breakpoint that the stop names; null when it names none.
		/// </summary>
		public int? TryGetWatchpointIDOrNegativeOne()
		{
			if (HitBreakpointIds == null || HitBreakpointIds.Length == 0)
				return null;
			return HitBreakpointIds[0];
		}
	}
}

using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

/// <summary>
/// What a tracepoint records: a traced data item (a variable or expression, named by its ID), how
/// deeply it is recorded, and the settings of its members. A tracepoint's configuration is a list
/// of these, stored with the tracepoint (tracepoints.xml, exported tracepoint sets).
/// </summary>
public class TraceSettings
{
	public string ID;
	public VariableTraceMode Mode;
	public TraceSettings[] Children;
	/// <summary>
	/// The ID of the view the item's values are shown in; null for the item's default view.
	/// </summary>
	public string View;

	/// <summary>
	/// True when both lists hold the same items in the same order, with the same modes and the same
	/// member settings; a null list equals an empty one.
	/// </summary>
	public static bool AreEqual(TraceSettings[] left, TraceSettings[] right)
	{
		int count = left?.Length ?? 0;
		if (count != (right?.Length ?? 0))
			return false;
		for (int i = 0; i < count; i++)
		{
			var a = left[i];
			var b = right[i];
			if (a == null || b == null)
			{
				if (a != b)
					return false;
				continue;
			}
			if (a.ID != b.ID || a.Mode != b.Mode || !AreEqual(a.Children, b.Children))
				return false;
		}
		return true;
	}
}

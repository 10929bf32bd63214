/// <summary>
/// Pairs a tracepoint's location info with a name meant for display.
/// </summary>
public interface ITracepointDescriptor
{
	ITracepointInfo Location { get; }
	string UserFriendlyName { get; }
}

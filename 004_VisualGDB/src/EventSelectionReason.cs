/// <summary>
/// Why a trace event was selected.
/// </summary>
public enum EventSelectionReason
{
	UserSelection,
	EventListNavigation,
	TraceEventAdded,
	OtherTracepointCommand,
	OtherSelectedParametersChanged,
}

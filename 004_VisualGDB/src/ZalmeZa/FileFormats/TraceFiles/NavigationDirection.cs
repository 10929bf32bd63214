/*
 * The two directions in which TraceEventIterator.Step walks a trace's events.
 */
namespace ZalmeZa.FileFormats.TraceFiles
{
	public enum NavigationDirection
	{
		Forward,
		Backward,
	}
}

/*
 * Called for each line an asynchronous process prints, with its stream.
 */
namespace VisualGDBExtensibility
{
	public delegate void LineReceivedHandler(IAsyncProcess sender, StandardStreamType stream, string line);
}

using GardaTec.Editor;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// The IDE's trace views as the comment windows reach them (IGenericIDEWithGUI.TracingGUI):
	/// following a reference clicked in a saved comment (a trace event, an address, a file or a
	/// symbol) to where the IDE shows it.
	/// </summary>
	public interface ITracingGUI
	{
		void GoToStructuredReference(ReferenceClickedEventArgs e);
	}
}

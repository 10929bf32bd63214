/*
 * Editor component that, once SetHost has given it a tracker, passes each newly created document
 * text view to that tracker; views created before then are not passed on.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(IWpfTextViewCreationListener))]
[Export(typeof(EditorViewListener))]
[ContentType("text")]
[TextViewRole("DOCUMENT")]
public class EditorViewListener : IWpfTextViewCreationListener
{
	CppBuildErrorTracker _Host;

	public void TextViewCreated(IWpfTextView textView)
	{
		_Host?.HandleViewClosed(textView);
	}

	public void SetHost(CppBuildErrorTracker host)
	{
		_Host = host;
	}
}

using System;
using System.Windows;

/// <summary>
/// A view hosted inside an editor document; disposing it is expected to raise Disposed.
/// </summary>
public interface IDocumentView : IDisposable
{
	/// <summary>
	/// The WPF element placed into the back or front layer, as chosen by AttachToBack.
	/// </summary>
	FrameworkElement Element { get; }

	/// <summary>
	/// Handles a layout change event
	/// </summary>
	/// <param name="broadcast"></param>
	/// <param name="layout"></param>
	void OnDocumentLayoutChanged(EditorDocument[] broadcast, DocumentChangeInfo[] layout);

	/// <summary>
	/// Handles the case where the owner document has been saved to disk.
	/// </summary>
	void OnDocumentSaved();

	/// <summary>
	/// If set to true, the element will be attached to the back layer, otherwise to the front layer
	/// </summary>
	bool AttachToBack { get; }

	/// <summary>
	/// Lets the owner drop its reference once the view is disposed.
	/// </summary>
	event EventHandler Disposed;
}

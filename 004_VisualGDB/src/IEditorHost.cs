using System.Windows.Forms;

/// <summary>
/// A text view that hosts editor add-ons (carets, margins) in a Windows Forms control.
/// </summary>
public interface IEditorHost
{
	Control HostControl { get; }
}

using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

/// <summary>
/// Base of the Windows Forms settings editors (AndroidDebugPropertyPage, VmSettingsEditor) that the
/// WPF property dialogs show: WPFControl hosts the control itself, made on first use.
/// </summary>
public class EditorControlBase : UserControl
{
	WindowsFormsHost host;

	public UIElement WPFControl => host ?? (host = new WindowsFormsHost { Child = this });
}

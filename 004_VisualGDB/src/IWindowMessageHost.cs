/*
 * Contract for a host backed by a WinForms control: it handles keys and window messages, and
 * exposes bounds and a title and can be set active or inactive.
 */
using System.Drawing;
using System.Windows.Forms;

public interface IWindowMessageHost
{
	void HandleKeyDown(IItemDescriptor item, Keys keys);
	Control HostControl { get; }
	string Title { get; }
	void ProcessMessage(Message message);
	Rectangle Bounds { get; }
	void SetActive(bool active);
}

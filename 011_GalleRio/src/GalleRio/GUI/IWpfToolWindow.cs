namespace GalleRio.GUI
{
	/// <summary>
	/// A tool window whose control is a WPF element; the package's window hosts it as it is, without
	/// a Windows Forms host. The extended forms (font callbacks, title updates) build on it.
	/// </summary>
	public interface IWpfToolWindow
	{
	}
}

using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A presenter that knows where the last layout placed it.
	/// </summary>
	public interface IMeasureablePresenter
	{
		Vector Offset { get; }
		Size Size { get; }
	}
}

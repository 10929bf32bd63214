using System.Windows;

namespace BSPEngine
{
	/// <summary>
	/// A dictionary-based configurator that shows itself as a WPF control.
	/// </summary>
	public interface ICustomBSPConfigurator2 : ICustomBSPConfigurator
	{
		FrameworkElement WPFControl { get; }
	}
}

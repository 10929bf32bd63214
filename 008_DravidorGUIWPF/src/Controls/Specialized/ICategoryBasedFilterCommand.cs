using System.Windows.Input;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	/// <summary>
	/// A command shown under the filter list of a CategoryFilterDropdown (for example, "select all").
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ICategoryBasedFilterCommand : ICommand
	{
		string Name { get; }
	}
}

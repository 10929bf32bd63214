/*
 * Filter controller that also exposes its filtered items as an array.
 */
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IFilterableLinearCollection<Ty> : IFilterController
	{
		Ty[] FilteredItems { get; }
	}
}

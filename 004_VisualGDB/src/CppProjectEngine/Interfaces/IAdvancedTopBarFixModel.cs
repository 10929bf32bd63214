/*
 * Top source bar model that supplies its message text and an array of controls.
 */
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.Interfaces
{
	public interface IAdvancedTopBarFixModel : ITopSourceBarModel
	{
		string Text { get; }
		ITopBarControl[] Controls { get; }
	}
}

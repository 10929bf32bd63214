/*
 * Top bar model that also serves as a header discovery tip, exposing named hide commands.
 */
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.Interfaces
{
	public interface IBasicTopBarFixModel : ITopSourceBarModel, IHighLevelHeaderDiscoveryTip
	{
		INamedCommand[] HideCommands { get; }
	}
}

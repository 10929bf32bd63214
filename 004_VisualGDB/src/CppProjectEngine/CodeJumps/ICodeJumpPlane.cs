/*
 * A named code jump view that may be the quick-info kind.
 */
namespace CppProjectEngine.CodeJumps
{
	public interface ICodeJumpPlane
	{
		string Name { get; }

		bool IsQuickInfo { get; }
	}
}

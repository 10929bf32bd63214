/*
 * Kinds of code jump view, with explicit values 0 through 6.
 */
namespace CppProjectEngine.CodeJumps
{
	public enum CodeJumpPlane
	{
		References = 0,
		Calls = 1,
		Overrides = 2,
		Classes = 3,
		DataUse = 4,
		FunctionPointerAssignments = 5,
		QuickInfo = 6
	}
}

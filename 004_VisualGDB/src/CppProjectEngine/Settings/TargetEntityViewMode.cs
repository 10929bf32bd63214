/*
 * Shows a target entity either as local references or a peeked definition.
 */
namespace CppProjectEngine.Settings
{
	public enum TargetEntityViewMode
	{
		LocalReferences,
		PeekDefinition
	}
}

/*
 * Lists header discovery modes, each tagged with the display text shown for it.
 */
namespace CppProjectEngine.Interfaces
{
	public enum HeaderDiscoveryMode
	{
		[DisplayText("Enabled")]
		Enabled,
		[DisplayText("Enabled with no notifications")]
		Silent,
		[DisplayText("Disabled")]
		Disabled,
	}
}

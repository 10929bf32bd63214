/*
 * Three session timeline types; Editing is 0, so an unset field holds it.
 */
namespace ObroVex.Templates
{
	public enum AISessionTimelineType
	{
		Editing,
		ContextDiscovery,
		Auxiliary,
	}
}

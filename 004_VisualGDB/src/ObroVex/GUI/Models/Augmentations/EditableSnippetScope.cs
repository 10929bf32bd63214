/*
 * Two snippet scopes; Workspace is 0, so an unset field holds it.
 */
namespace ObroVex.GUI.Models.Augmentations
{
	public enum EditableSnippetScope
	{
		Workspace,
		Global,
	}
}

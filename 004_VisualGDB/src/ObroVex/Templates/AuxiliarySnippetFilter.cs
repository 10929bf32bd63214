/*
 * Snippet filter values where All, 3, is the bitwise union of ReadOnly, 1, and Writable, 2.
 */
namespace ObroVex.Templates
{
	public enum AuxiliarySnippetFilter
	{
		ReadOnly = 1,
		Writable = 2,
		All = 3,
	}
}

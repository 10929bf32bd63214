using System;

namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// What a symbol search of the IDE host looks through (DocumentOpenRequest.Scopes): the files of
	/// the solution's projects, the global symbols of the file that the search is made from, or
	/// both.
	/// </summary>
	[Flags]
	public enum SearchScope
	{
		Files = 1,
		Symbols = 2,
	}
}

/*
 * Defines the kinds of code-map nodes and links, and a node contract with an editable name,
 * description, language and type plus a read-only unique ID.
 */
using System;

namespace Dravidor.LanguageServices.Interfaces
{
	public enum CodeMapNodeType
	{
		Unknown,
		Method,
		Type,
		Data
	}

	public enum CodeMapLinkType
	{
		Unknown,
		Calls,
		Contains,
		InheritsFrom,
		ReferencesData,
		Overrides,
	}

	public interface ICodeMapNode
	{
		Guid LanguageID { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		string IDForLocationSearches { get; set; }
		CodeMapNodeType Type { get; set; }

		string UniqueID { get; }
	}

}

using CppProjectEngine.CodeExplorer;

namespace CppLanguageService
{
	// The members the Code Explorer views of part 021 take from the language service.
	partial class CppLanguageServiceObject
	{
		/// <summary>
		/// The globals view's symbol list over the given symbol store, flat or by scope (part 005's
		/// older client: CreateGlobalSymbolLookup() => new GlobalSymbolLookup(this)).
		/// </summary>
		public IGlobalSymbolLookup CreateGlobalSymbolLookup(GlobalSymbolPersistence persistence, bool hierarchical)
		{
			return new GlobalSymbolLookup(this, persistence) { HierarchicalView = hierarchical };
		}

		/// <summary>
		/// Stand-in at the code engine's boundary: the comment rules the engine applies to the outline
		/// (each can be turned off by name in CodeExplorerSettings.DisabledCommentRules). The engine
		/// that defines them is in no part, so there are none.
		/// </summary>
		public ICommentRule[] GetCommentRules()
		{
			return new ICommentRule[0];
		}
	}
}

/*
 * Settings for an outline view: selection tracking, refresh and navigation behavior, comment
 * rules, and toggles for which scopes, blocks, tags, directives and macros appear.
 */
namespace CppProjectEngine.CodeExplorer
{
	public interface IOutlineViewSettings
	{
		bool TrackSelection { get; set; }
		bool UpdateAutomatically { get; set; }
		bool SingleClickNavigation { get; set; }
		/// <summary>
		/// Read-only property, so callers can read the rule array here but cannot replace it
		/// through this interface.
		/// </summary>
		ICommentRule[] CommentRules { get; }
		bool ShowScopes { get; set; }
		bool ShowScopeBar { get; set; }
		bool ShowTemplateArgs { get; set; }
		bool ShowFunctionArgs { get; set; }
		bool ShowTags { get; set; }
		bool ShowVariables { get; set; }
		bool ShowIncludeTree { get; set; }
		/// <summary>
		/// The block flags are separate booleans; nothing in this interface ties one to another.
		/// </summary>
		bool ShowBlocksInsideFunctions { get; set; }
		bool ShowBlocksInsideVariables { get; set; }
		bool ShowBlocksOutsideFunctions { get; set; }
		bool ShowBlocksOnlyWithStatements { get; set; }
		bool ShowOtherBlockLikeEntities { get; set; }
		bool GroupNearbyMethods { get; set; }
		bool ShowSemanticQuotes { get; set; }
		bool ShowIncludeDirectives { get; set; }
		bool ShowPreprocessorMacros { get; set; }
		bool AutoCollapseFunctions { get; set; }
	}
}

/*
 * Base class for document query providers: each of its six virtual query methods returns null
 * unless a subclass overrides it. The nested ValueResult lets an override return an
 * already-computed value wherever a query handler is expected.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public abstract class QueryProviderBase : ProjectDocument
{
	public virtual IQueryHandler<EditorContracts.IEditorHost> ResolveDefinitions(EditorContracts.IEditorContext context) { return null; }
	public virtual IQueryHandler<AccessPolicies.IAccessProcessor> GetSignatureHelp(AccessPolicies.IExtendedAccessProcessor processor) { return null; }
	public virtual IQueryHandler<OutlineState> GetQuickInfo(QuickInfoTypes.QuickInfoRequest request) { return null; }
	public virtual IQueryHandler<SemanticTokenList> GetCodeActions(CodeActionTypes.CodeActionRequest request) { return null; }
	public virtual IQueryHandler<SemanticTokenSet> GetHighlights(ToggleStates.IToggleState state) { return null; }
	public virtual DocumentLocations.IPositionCollection FormatDocument(DocumentLocations.IDocumentLocator locator) { return null; }

	protected QueryProviderBase()
	{
	}

	protected class ValueResult<TResult> : IQueryHandler<TResult>
	{
		private readonly TResult _value;

		public ValueResult(TResult value)
		{
			_value = value;
		}

		/// <summary>
		/// Returns the value captured at construction and ignores options, so every call yields the
		/// same result.
		/// </summary>
		public TResult Query(BuildOptions options)
		{
			return _value;
		}
	}
}

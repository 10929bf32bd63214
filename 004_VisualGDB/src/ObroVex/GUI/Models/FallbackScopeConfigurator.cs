using ZalmeZa.Tools;

namespace ObroVex.GUI.Models
{
	/// <summary>
	/// The scope editor of a session whose scopes have no outline node to make one
	/// (AIChatView.UseFallbackScopeEditor): it offers what any file's scope can take, the file's
	/// include statements.
	/// </summary>
	public class FallbackScopeConfigurator : SettingsOption
	{
		public FallbackScopeConfigurator(AIChatView view)
			: base("Include the #include statements of " + (view.RequestContext?.EditingScopes?.Length > 0 ? view.RequestContext.EditingScopes[0].Name : "the file"), GeneralizedSymbolType.Include)
		{
		}
	}
}

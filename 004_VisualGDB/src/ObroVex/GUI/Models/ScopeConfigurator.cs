using ZalmeZa.Parsing.SemanticOutline;

namespace ObroVex.GUI.Models
{
	/// <summary>
	/// What the scope popup shows to adjust how one scope of an AI request is quoted
	/// (AuxiliaryScopeItem.Configurator): the quoting-mode editor that the scope's node offers,
	/// whose changes go back to the scope.
	/// </summary>
	public abstract class ScopeConfigurator
	{
		/// <summary>
		/// The editor of the quoting mode; null when the scope's node offers none.
		/// </summary>
		public IQuotingMode Editor { get; }

		protected ScopeConfigurator(IQuotingMode editor)
		{
			Editor = editor;
			if (editor != null)
				editor.PropertyChanged += (sender, e) => OnModeEdited(editor.ToQuotingMode());
		}

		/// <summary>
		/// The user changed the mode in the editor; null when the editor gives none.
		/// </summary>
		protected abstract void OnModeEdited(ReferencedNodeQuotingMode mode);
	}
}

/*
 * A path-fix suggestion with its message and button texts, Execute to apply the fix, and Hide for
 * temporary or permanent dismissal.
 */
using System.Web;

namespace VisualGDB.Common_GUI
{
	public interface IPathSuggestionFixModel
	{
		string Text { get; }
		string ButtonText { get; }
		string TemporaryHideText { get; }
		string PermanentHideText { get; }

		void Execute();
		void Hide(bool permanently);
	}
}

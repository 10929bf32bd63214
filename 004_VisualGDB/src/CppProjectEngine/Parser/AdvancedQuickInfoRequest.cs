using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;

namespace CppProjectEngine.Parser
{
	/// <summary>
	/// The quick-info request of the editor's hover (016's QuickInfoSource): the symbol at Location
	/// of the file; the parser (004's ParseRequestHandler, while quick info tooltips are replaced)
	/// sets Result. The hover runs it on a thread of its own and calls Cancel when the mouse moves
	/// on before it ends.
	/// </summary>
	public class AdvancedQuickInfoRequest : SourceParseRequest
	{
		public readonly SourceCoordinates Location;
		public AdvancedQuickInfoResult Result;

		volatile bool _Canceled;

		public AdvancedQuickInfoRequest(SourceTree source, ParseHandler editor, SourceCoordinates location)
			: base(source, null, editor)
		{
			Location = location;
		}

		public bool IsCanceled => _Canceled;

		public void Cancel()
		{
			_Canceled = true;
		}
	}
}

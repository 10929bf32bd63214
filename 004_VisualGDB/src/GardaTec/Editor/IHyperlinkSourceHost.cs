using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Editor
{
	/// <summary>
	/// What a log viewer gives BuildLogHyperlinkSource: the record behind each line, the colours
	/// of the links, and the way to open the place a line refers to.
	/// </summary>
	public interface IHyperlinkSourceHost
	{
		/// <summary>
		/// Null while the document is not loaded.
		/// </summary>
		IEnumColorManager TokenColors { get; }

		Brush Foreground { get; }

		LogEntry TryGetLineInfo(int line);

		void GoToLocation(LogSource relatedLocation);
	}
}

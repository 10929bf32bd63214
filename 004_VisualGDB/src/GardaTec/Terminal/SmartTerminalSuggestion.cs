namespace GardaTec.Terminal
{
	/// <summary>
	/// One completion offered by a terminal lookup: the text that is inserted (escaped for the
	/// shell), its kind, and the file or directory name it stands for.
	/// </summary>
	public class SmartTerminalSuggestion
	{
		public readonly string Text;
		public readonly SmartTerminalSuggestionKind Kind;
		public readonly string FileName;

		public SmartTerminalSuggestion(string text, SmartTerminalSuggestionKind kind, string fileName)
		{
			Text = text;
			Kind = kind;
			FileName = fileName;
		}

		public override string ToString() => Text;
	}
}

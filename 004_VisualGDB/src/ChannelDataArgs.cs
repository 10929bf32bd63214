/// <summary>
/// Tells how a piece of terminal input came about: typed keys, text pasted from the clipboard, or
/// a sequence that the terminal composed itself (escape, control codes, Alt+letter).
/// </summary>
public enum ChannelDataArgs
{
	Typed,
	Pasted,
	Exclusive,
}

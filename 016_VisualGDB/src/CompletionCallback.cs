/// <summary>
/// The text change that the editor hands its source file extension (TextLinesChange: the range
/// replaced and the range that replaced it).
/// </summary>
public interface CompletionCallback
{
}

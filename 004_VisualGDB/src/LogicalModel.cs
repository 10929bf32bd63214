/// <summary>
/// A highlighter whose spans are in logical units (lines of a document); a scroll bar overlay
/// scales them to its own length (ScrollBarOverlayAdapter).
/// </summary>
public interface LogicalModel<TEnum> : IHighlighter<TEnum> where TEnum : struct, System.Enum
{
}

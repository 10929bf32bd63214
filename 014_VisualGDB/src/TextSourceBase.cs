/*
 * Read access to text: the whole string, its length, range text, a position lookup and a tag.
 */
using ZalmeZa.Editor.Coordinates;

public interface TextSourceBase
{
  object Tag { get; }
  string GetText();
  int Length { get; }
  int Find(int position);
  string GetRangeText(SourceRange range);
}

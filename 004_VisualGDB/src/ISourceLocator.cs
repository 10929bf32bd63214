/*
 * Maps an IPositionProvider to a pair made of a string key and a SourceRange.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public interface ISourceLocator
{
	KeyValuePair<string, SourceRange> LocateSource(IPositionProvider positions);
}

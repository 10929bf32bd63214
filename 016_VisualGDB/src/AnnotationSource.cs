using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Code annotations of a source file, published to the over-line adornments: the adornments
/// between lines (OverLineTagger) and those over lines (OverLineSpaceAgent), with notices when
/// either changes.
/// </summary>
public interface AnnotationSource
{
	IEnumerable<AdornmentSource> GetAdornmentsForRanges(SourceRange[] ranges);

	bool HasOverLineAdornments();

	List<OverLineAdornment> GetOverLineAdornmentsForRange(SourceRange range);

	void AddChangedHandler(Action handler);

	void RemoveChangedHandler(Action handler);

	void AddLayoutChangedHandler(Action handler);

	void RemoveLayoutChangedHandler(Action handler);
}

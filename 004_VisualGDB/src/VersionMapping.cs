using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Carries positions between the two versions of a change set: from the new text to the old one,
/// or back with TranslateOldCoordinates. A line inside changed lines goes to the start of the
/// lines that replaced it (Exact refuses it); a line replaced by one line keeps its column.
/// </summary>
public class VersionMapping : CoordinateConverter, IDisposable
{
	ChangeSet _Changes;

	public VersionMapping(ChangeSet changes)
	{
		_Changes = changes;
	}

	/// <summary>
	/// A mapping of its own over the same changes, for a holder that disposes it.
	/// </summary>
	public VersionMapping Clone() => new VersionMapping(_Changes);

	public bool TryConvertCoordinate(ref SourceCoordinates coordinates, bool combineToSameLine, SnapSupport.MappingMode mode)
	{
		if (_Changes == null || !coordinates.IsValid)
			return false;

		bool toOld = mode != SnapSupport.MappingMode.TranslateOldCoordinates;
		int line = coordinates.Line, delta = 0;
		foreach (var change in _Changes.Changes)
		{
			int fromStart, fromEnd, toStart, toEnd;
			if (change is ChangeSet.ChangeGroup group)
			{
				fromStart = toOld ? group.NewLine : group.OldLine;
				toStart = toOld ? group.OldLine : group.NewLine;
				fromEnd = fromStart + 1;
				toEnd = toStart + 1;
			}
			else if (change is ChangeSet.LineChange lineChange)
			{
				var span = lineChange.Lines;
				fromStart = toOld ? span.NewStart : span.OldStart;
				fromEnd = toOld ? span.NewEnd : span.OldEnd;
				toStart = toOld ? span.OldStart : span.NewStart;
				toEnd = toOld ? span.OldEnd : span.NewEnd;
			}
			else
				continue;

			if (line < fromStart)
				break;
			if (line < fromEnd)
			{
				if (change is ChangeSet.ChangeGroup)
					coordinates = new SourceCoordinates(toStart, coordinates.CharOffset);
				else if (mode == SnapSupport.MappingMode.Exact)
					return false;
				else
					coordinates = new SourceCoordinates(toStart, 0);
				return true;
			}
			delta = toEnd - fromEnd;
		}

		coordinates = new SourceCoordinates(line + delta, coordinates.CharOffset);
		return true;
	}

	public SourceCoordinates ConvertCoordinate(SourceCoordinates coordinates, SnapSupport.MappingMode mode, bool combineToSameLine, bool relaxedMatch)
	{
		if (relaxedMatch && mode == SnapSupport.MappingMode.Exact)
			mode = SnapSupport.MappingMode.Default;
		return TryConvertCoordinate(ref coordinates, combineToSameLine, mode) ? coordinates : SourceCoordinates.Invalid;
	}

	/// <summary>
	/// The mapping converts nothing after this.
	/// </summary>
	public void Dispose()
	{
		_Changes = null;
	}
}

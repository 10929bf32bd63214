/*
 * Wraps SourceCoordinates.CompareTo so it can be passed where an IComparer is needed.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

internal class SourceCoordinatesComparer : IComparer<SourceCoordinates>
{
	public int Compare(SourceCoordinates a, SourceCoordinates b)
	{
		return a.CompareTo(b);
	}
}

using System.Collections.Generic;

/// <summary>
/// A line of an editor view that shows folded text: the runs of its elements whose style is not
/// ready yet, which the view draws as placeholders.
/// </summary>
public interface IStyleRunSource
{
	IEnumerable<IStyleRun> GetStyles();
}

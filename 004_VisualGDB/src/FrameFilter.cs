/*
 * Selects frames either as an explicit array of tracepoint groups or as the all-frames case.
 */
using System.Collections.Generic;
using System.Linq;

public abstract class FrameFilter
{
	protected FrameFilter()
	{
	}

	public class ListFrameFilter : FrameFilter
	{
		public TracepointGroup[] Frames;
		public ListFrameFilter(IEnumerable<TracepointGroup> fields)
		{
			// A null source leaves Frames null.
			Frames = fields != null ? fields.ToArray() : null;
		}
	}

	public class AllFrameFilter : FrameFilter
	{
		public AllFrameFilter()
		{
		}
	}
}

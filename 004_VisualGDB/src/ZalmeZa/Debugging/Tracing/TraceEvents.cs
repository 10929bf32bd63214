/*
 * Declares trace data view kinds and an index view mode that pairs a TraceIndexViewModeKind with a
 * long TimeDivider.
 */
using MeldeTia.Settings;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ZalmeZa.Debugging.Tracing
{
	public enum TraceDataViewKind
	{
		Table,
		Graph
	}

	public enum TraceIndexViewModeKind
	{
		Normal,
		Differential,
		Time
	}

	public struct TraceIndexViewMode
	{
		public TraceIndexViewModeKind Kind;
		public long TimeDivider;
	}
}

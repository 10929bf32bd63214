using MeldeTia.Utils;
using MeldeTia.Settings;
using System.Xml.Serialization;
using ZalmeZa.Logging;
using MeldeTia.Persistence;
using System.Windows.Forms;
using MeldeTia.Win32;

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

	/// <summary>
	/// With a default struct, Kind is Normal and TimeDivider is 0.
	/// </summary>
	public struct TraceIndexViewMode
	{
		public TraceIndexViewModeKind Kind;
		/// <summary>
		/// Zero is the default value, so any code dividing by this must check for it first.
		/// </summary>
		public long TimeDivider;
	}
}

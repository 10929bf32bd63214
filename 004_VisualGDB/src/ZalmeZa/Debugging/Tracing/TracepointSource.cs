using System;

namespace ZalmeZa.Debugging.Tracing
{
	/// <summary>
	/// The tracepoints of the open workspace, as the tracepoint list takes them: the scan of the
	/// workspace's sources that finds them (replaced when another workspace opens, which raises
	/// TracepointListUpdated), and where a tracepoint added from the editor goes (the virtual folder
	/// path that SuggestedNewTracepointFilterName gives, null for the top level).
	/// </summary>
	public class TracepointSource
	{
		ScanServiceBase _TracepointList;

		public ScanServiceBase TracepointList
		{
			get => _TracepointList;
			set
			{
				if (_TracepointList == value)
					return;
				_TracepointList = value;
				TracepointListUpdated?.Invoke();
			}
		}

		public event Action TracepointListUpdated;

		public Func<string> SuggestedNewTracepointFilterName { get; set; }
	}
}

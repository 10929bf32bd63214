namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// What the editor's popup over a tracepoint tag shows: the tracepoint, which its link selects
	/// in the tracepoint list.
	/// </summary>
	public class TracepointPopupModel
	{
		public TracepointPopupModel(ITagSource tracepoint)
		{
			Tracepoint = tracepoint;
		}

		public ITagSource Tracepoint { get; }

		public string Name => Tracepoint.Name;
	}
}

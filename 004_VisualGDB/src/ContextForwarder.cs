public abstract class ContextForwarder<TContext>
	: IContextSource<TContext>
{
	private readonly MessageRouter _Source_;

	public MessageRouter Source
	{
		get
		{
			return _Source_;
		}
	}

	public ContextForwarder(MessageRouter source)
	{
		_Source_ = source;
	}

	/// <summary>
	/// Passes the text and style unchanged to the router given at construction.
	/// </summary>
	public void Forward(string a, OutputStyle e)
	{
		Source.f_2_2(a, e);
	}
}

public abstract class ContextForwarder<TContext>
	: IContextSource<TContext>
{
	private readonly ComponentContext _Source_;

	public ComponentContext Source
	{
		get
		{
			return _Source_;
		}
	}

	public ContextForwarder(ComponentContext source)
	{
		_Source_ = source;
	}

	/// <summary>
	/// Passes the text and style unchanged to the tool call given at construction, as its reply.
	/// </summary>
	public void Forward(string a, OutputStyle e)
	{
		Source.FillFromResult(a, e);
	}
}

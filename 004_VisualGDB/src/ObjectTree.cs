/// <summary>
/// The object tree that the nodes (DocumentHost) belong to, with its log.
/// </summary>
public class ObjectTree
{
	public LogManager LogManager { get; } = new LogManager();

	/// <summary>
	/// Opens a transaction: what is written through the returned writer is logged with the
	/// message that opened it in front.
	/// </summary>
	public ILogWriter BeginTransaction(LogMessage message)
	{
		return new Transaction(this, message);
	}

	sealed class Transaction : ILogWriter
	{
		readonly ObjectTree _Tree;
		readonly LogMessage _Message;

		public Transaction(ObjectTree tree, LogMessage message)
		{
			_Tree = tree;
			_Message = message;
		}

		/// <summary>
		/// Goes to the sink's dispatcher when the sink has one, else to the tree's log.
		/// </summary>
		public void Log(ILogSink sink, string format, object[] args)
		{
			string text = args == null || args.Length == 0 ? format : string.Format(format, args);
			var message = new LogMessage(_Message.Text + ": " + text);
			if (sink?.Dispatcher != null)
				sink.Dispatcher.Dispatch(sink, message, LogDispatchMode.Default);
			else
				_Tree.LogManager.Write(message.Text);
		}
	}
}

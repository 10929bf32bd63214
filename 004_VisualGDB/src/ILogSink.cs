/// <summary>
/// Where log messages of a transaction go; the dispatcher delivers them.
/// </summary>
public interface ILogSink
{
	LogDispatcher Dispatcher { get; }
}

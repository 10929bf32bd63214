/// <summary>
/// Extends the blob writer and blob source contracts with dispatching a CommandMessage under an
/// integer id.
/// </summary>
public interface IRemoteCommandSink : IBlobWriter, IBlobSource
{
	void Dispatch(int id, CommandMessage message);
}

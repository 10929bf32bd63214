/// <summary>
/// Contract for handling an ld message, with a log sink passed in.
/// </summary>
public interface IMessageHandler2
{
    void Handle(ILogSink sink, ld message);
}

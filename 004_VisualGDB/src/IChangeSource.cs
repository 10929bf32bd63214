/// <summary>
/// Exposes a PathLocation source and raises Changed, passing itself and ServerEventArgs.
/// </summary>
public interface IChangeSource
{
  PathLocation Source { get; }
  event ArgsEventHandler<IChangeSource, ServerEventArgs> Changed;
}

/// <summary>
/// The registry of services and stored preferences that the IDE package hands to wizards and
/// plug-ins; preference chunks are taken from it through IChunkFactory.
/// </summary>
public interface IServiceRegistry
{
}

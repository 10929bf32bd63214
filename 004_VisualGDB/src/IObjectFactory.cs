/// <summary>
/// Creates a chunk session for a class-type value at a given ChunkLocation.
/// </summary>
public interface IObjectFactory<TValue> where TValue : class
{
	IChunkSession<TValue> Create(ChunkLocation location);
}

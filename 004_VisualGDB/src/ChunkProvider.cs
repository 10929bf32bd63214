/*
 * Exposes a generic chunk accessor, marked with ProvidesChunk, that passes its key and default
 * value straight to a base-class method.
 */
using Dravidor;

public class ChunkProvider : ChunkProviderBase
{
    public ChunkProvider(string location, bool option) : base(location, option)
    {
    }

    [ProvidesChunk]
    public IWritableValueSource<T> ProvideChunk<T>(string key, T defaultValue) where T : class, new()
    {
        return DoProvideReflectableChunk<T>(key, defaultValue);
    }
}

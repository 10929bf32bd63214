/// <summary>
/// An in-memory source for an offline parse in the native engine (see NativeSourceStore.a_2).
/// </summary>
public interface IInMemorySource : IParseInput
{
}

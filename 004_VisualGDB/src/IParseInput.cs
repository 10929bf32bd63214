/// <summary>
/// Something the native engine can parse: a set of files (IParsedFileSet) or an in-memory source (IInMemorySource).
/// </summary>
public interface IParseInput
{
}

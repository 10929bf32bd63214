/// <summary>
/// A language service of the package. The document tracker keys the registered services by the
/// GUID of their type, which is the language service ID that a text buffer names.
/// </summary>
public interface ILanguageServiceExtensions
{
}

/// <summary>
/// An open document whose language service can be replaced (DocumentTracker.OpenDocument2): the
/// C++ service rebinds the documents of its projects that the IDE's or the default service holds.
/// </summary>
public interface IDebugSessionSink : DocumentBase
{
    ILanguageServiceExtensions Extensions { set; }
}

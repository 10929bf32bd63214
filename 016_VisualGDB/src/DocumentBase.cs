using ZalmeZa.Documents;

/// <summary>
/// A document open in the IDE as the package's services see it (DocumentTracker.OpenDocument2):
/// its file, the language service its buffer is bound to (or one of the marker types when the
/// IDE's own or the package's default service holds it) and the editor-side source file attached
/// to it (null while none is).
/// </summary>
public interface DocumentBase
{
    DocumentPath Path { get; }

    ILanguageServiceExtensions LanguageService { get; }

    IDocumentHandle2 Annotation { get; }
}

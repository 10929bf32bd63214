/// <summary>
/// Declares contracts for file-backed documents, for disposable sessions that open, check and
/// commit documents, for actions that start, stop, apply and remove, and for a text sink.
/// </summary>
public interface IFileDocument
{
    string FileName { get; }
    string FullPath { get; }
    byte[] ReadContent();
    void Save(System.IO.FileStream stream);
    void Load(System.IO.FileStream stream);
    void Reset();
    DocumentEntry[] Entries { get; }
}

public interface IDocumentSession : System.IDisposable
{
    ZalmeZa.Documents.DocumentPath[] Documents { get; }
    OpenedDocument Open(DocumentSummary summary);
    bool Exists(DocumentSummary summary);
    /// <summary>
    /// The message parameter is optional; when callers omit it, the default value of CommandMessage
    /// is passed.
    /// </summary>
    void Commit(CommandMessage message = default);
}

public interface IDocumentActions
{
    void Start();
    void Stop();
    void Apply(DocumentChange change);
    void Refresh();
    void Remove(ZalmeZa.Documents.DocumentPath[] paths);
}

public interface IMessageWriter
{
    void Write(string text);
}

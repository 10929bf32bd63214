using System;
using ZalmeZa.Documents;

public interface IDocumentHost: IDocumentHostBase
{
	DocumentPath RootPath { get; }
	string Caption { get; }
	bool IsOpen { get; }
	RequestInfo Options { get; }
	/// <summary>
	/// codeElementKind defaults to Placement.Default, so callers may omit it.
	/// </summary>
	OpenResult OpenDocument(DocumentPath documentPath, CreateOptions line, Placement codeElementKind = Placement.Default);
	/// <summary>
	/// Both parameters are optional: name defaults to null and under to default(DocumentPath).
	/// </summary>
	DocumentPath CreateDocument(string name = null, DocumentPath under = default(DocumentPath));
	event EventHandler<NotificationEventArgs2> Changed;
	ScopeBase Provider { get; }
}

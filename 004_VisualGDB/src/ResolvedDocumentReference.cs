/*
 * Pairs a primary document path with where it came from: either a backend source item with an
 * optional alternate path, or a project session. Each constructor fills one origin and leaves the
 * other null. EffectivePath picks which path to use.
 */
using System.Diagnostics.CodeAnalysis;
using ZalmeZa.Documents;

public struct ResolvedDocumentReference
{
	public readonly DocumentPath PrimaryPath;
	public readonly DocumentPath AlternatePath;
	public readonly IProjectSession2 ProjectFile;
	public readonly IBackendInfo SourceItem;

	public ResolvedDocumentReference(DocumentPath path, IBackendInfo sourceItem, DocumentPath alternatePath = default(DocumentPath))
	{
		this.ProjectFile = null;
		this.PrimaryPath = path;
		this.AlternatePath = alternatePath;
		this.SourceItem = sourceItem;
	}

	public ResolvedDocumentReference(DocumentPath path, IProjectSession2 projectFile)
	{
		this.AlternatePath = default(DocumentPath);
		this.SourceItem = null;
		this.PrimaryPath = path;
		this.ProjectFile = projectFile;
	}

	/// <summary>
	/// The alternate path wins only when it is valid. The project-session constructor sets it to
	/// default, so there the result depends on whether a default DocumentPath counts as valid.
	/// </summary>
	public DocumentPath EffectivePath => this.AlternatePath.IsValid ? this.AlternatePath : this.PrimaryPath;
}

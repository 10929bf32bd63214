using ZalmeZa.Documents;

namespace Dravidor.ProjectSystems.BaseTypes
{
	/// <summary>
	/// A project registered with the package's EditableFileStore: the documents it claims, which
	/// the store keeps handles for while any registered project claims them.
	/// </summary>
	public interface IEditableFileOwner
	{
		/// <summary>
		/// The project's documents, or null while it has named none.
		/// </summary>
		CanonicalDocumentPath[] CanonicalFilePaths { get; }
	}
}

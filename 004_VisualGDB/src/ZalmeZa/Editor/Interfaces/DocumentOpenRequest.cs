using ZalmeZa.Documents;

namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// A search for files and symbols by name that the AI prompt's @-completion asks the IDE host
	/// for (ErrorSetProvider.CreateSession): the file that it is made from, the name typed so far
	/// (null or empty: everything) and where to look.
	/// </summary>
	public class DocumentOpenRequest
	{
		public DocumentPath Path;
		public string Filter;
		public SearchScope Scopes;

		/// <summary>
		/// The host's own view of Path (its open document), whose symbols are searched; null when
		/// the caller has none, and the host looks the file up itself.
		/// </summary>
		public object Context;

		public DocumentOpenRequest(DocumentPath path, string filter, SearchScope scopes)
		{
			Path = path;
			Filter = filter;
			Scopes = scopes;
		}

		public bool HasScope(SearchScope scope) => (Scopes & scope) != 0;
	}
}

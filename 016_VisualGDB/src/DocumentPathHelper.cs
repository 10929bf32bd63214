/*
 * Converts between plain path strings and DocumentPath values, leaving the other two constructor
 * arguments null.
 */
using ZalmeZa.Documents;

public static class DocumentPathHelper
{
	public static DocumentPath ToDocumentPath(string path)
	{
		return new DocumentPath(path, null, null);
	}

	public static string GetFullPath(DocumentPath path)
	{
		return path.FullPath;
	}
}

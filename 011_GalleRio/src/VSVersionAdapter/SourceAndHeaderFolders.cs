/*
 * Pairs the edit contexts for source and header folders; MakeSubfolders adds a folder with the
 * same name under each one and returns the new pair.
 */
namespace VSVersionAdapter
{
	public struct SourceAndHeaderFolders
	{
		public IProjectFolderEditContext Sources;
		public IProjectFolderEditContext Headers;

		public SourceAndHeaderFolders(IProjectFolderEditContext sources, IProjectFolderEditContext headers)
		{
			Sources = sources;
			Headers = headers;
		}

		public SourceAndHeaderFolders MakeSubfolders(string name)
		{
			return new SourceAndHeaderFolders(Sources.AddFolder(name), Headers.AddFolder(name));
		}
	}
}

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Resolves the relative paths of a text box against a fixed base directory before browsing.
	/// With storeRelative set, a browsed path is written back relative to the base directory
	/// (absolute when it has nothing in common with it).
	/// </summary>
	public class ResolveRelativePathToAbsolute : IPathTransformer
	{
		readonly string _BaseDirectory;
		readonly bool _StoreRelative;

		public ResolveRelativePathToAbsolute(string baseDirectory, bool storeRelative)
		{
			_BaseDirectory = baseDirectory;
			_StoreRelative = storeRelative;
		}

		public void MapPath(MapPathEventArgs args)
		{
			if (args.Direction == PathMapDirection.TextBoxToBrowse)
				args.Path = ToAbsolute(args.Path);
			else if (_StoreRelative)
				args.Path = ToRelative(args.Path);
		}

		public void RebasePath(RebasePathEventArgs args)
		{
			if (args.Direction == RelativePathTransformDirection.RelativeToAbsolute)
				args.Path = ToAbsolute(args.Path);
			else
				args.Path = ToRelative(args.Path);
		}

		string ToAbsolute(string path)
		{
			if (string.IsNullOrEmpty(_BaseDirectory) || !PathUtil2.IsRelative(path))
				return path;
			return PathUtil2.NormalizePath(PathUtil2.Combine(_BaseDirectory, path));
		}

		string ToRelative(string path)
		{
			if (string.IsNullOrEmpty(_BaseDirectory) || string.IsNullOrEmpty(path))
				return path;
			string relative = PathUtil2.MakeRelative(_BaseDirectory, path);
			return relative == "" ? "." : relative;
		}
	}
}

internal partial class PathMapping : v51
{
	public abstract partial class PathSource
	{
		/// <summary>
		/// d prefixes the relative path with "/". b joins the base path and the relative path with
		/// a backslash and turns every forward slash into a backslash, so "C:\src" with "lib/a.c"
		/// gives "C:\src\lib\a.c".
		/// </summary>
		public class RelativePath : PathSource
		{
			private readonly string _basePath;
			private readonly string _relativePath;

			public RelativePath(string basePath, string relativePath)
			{
				_basePath = basePath;
				_relativePath = relativePath;
			}

			public override string d => "/" + _relativePath;

			public override string b => (_basePath + "\\" + _relativePath).Replace('/', '\\');
		}

		public class RootPath : PathSource
		{
			private readonly string _path;

			public RootPath(string path)
			{
				_path = path;
			}

			public override string d => _path;

			/// <summary>
			/// This source has no value for a.
			/// </summary>
			public override string a => null;
		}

		public class NamedPath : PathSource
		{
			private readonly k01.m _context;
			private readonly string _targetPath;
			private readonly string _sourcePath;

			public NamedPath(k01.m context, string targetPath, string sourcePath)
			{
				_context = context;
				_targetPath = targetPath;
				_sourcePath = sourcePath;
			}

			/// <summary>
			/// d returns the source path and c returns the target path, so ToString reads as
			/// "source =&gt; target".
			/// </summary>
			public override string ToString() => _sourcePath + " => " + _targetPath;

			public override string d => _sourcePath;

			public override string c => _targetPath;
		}
	}
}

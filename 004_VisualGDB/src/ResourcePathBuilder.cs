internal partial class ResourcePathBuilder : ResourceBase
{
	public abstract partial class ResourcePath
	{
		public class RelativeResourcePath : ResourcePath
		{
			private readonly string basePath;
			private readonly string name;

			public RelativeResourcePath(string basePath, string name)
			{
				this.basePath = basePath;
				this.name = name;
			}

			/// <summary>
			/// Uses only the name and ignores the base path; base "a/b" with name "c" gives "/c".
			/// </summary>
			public override string LeafPath
			{
				get { return string.Concat("/", name); }
			}

			public override string FullPath
			{
				// Joins base and name with a slash before passing the result to PathEncoder.k;
				// base "a/b" with name "c" gives "a/b/c" as input.
				get { return PathEncoder.k(string.Concat(basePath, "/", name)); }
			}
		}

		public class MappedResourcePath : ResourcePath
		{
			private readonly u44.ResourceTarget resourceTarget;
			private readonly string targetPath;
			private readonly string sourcePath;

			public MappedResourcePath(u44.ResourceTarget resourceTarget, string targetPath, string sourcePath)
			{
				this.resourceTarget = resourceTarget;
				this.targetPath = targetPath;
				this.sourcePath = sourcePath;
			}

			/// <summary>
			/// Shows source then target, so "src" mapped to "dst" prints as "src =&gt; dst".
			/// </summary>
			public override string ToString()
			{
				return string.Concat(sourcePath, " => ", targetPath);
			}

			public override string Source
			{
				get { return sourcePath; }
			}

			public override string Target
			{
				get { return targetPath; }
			}
		}
	}
}

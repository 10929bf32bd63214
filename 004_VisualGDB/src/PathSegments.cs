internal partial class PathSegments : ProjectContext4
{
	public abstract partial class PathSegment
	{
		public class JoinedPathSegment : PathSegment
		{
			readonly string basePath;
			readonly string name;

			public JoinedPathSegment(string basePath, string name)
			{
				this.basePath = basePath;
				this.name = name;
			}

			public override string RelativeName
			{
				// Gives only the name with a leading slash, such as "/main.c"; the base path is
				// left out.
				get { return "/" + name; }
			}

			public override string CanonicalPath
			{
				// Joins base and name with a slash before normalizing, so "src" and "main.c"
				// become "src/main.c" before PathUtil.Normalize runs.
				get { return PathUtil.Normalize(basePath + "/" + name); }
			}
		}

		public class LiteralSegment : PathSegment
		{
			readonly string text;

			public LiteralSegment(string text)
			{
				this.text = text;
			}

			public override string Text
			{
				get { return text; }
			}

			public override string Qualifier
			{
				// A literal segment never has a qualifier.
				get { return null; }
			}
		}

		public class MappedSegment : PathSegment
		{
			readonly SourceMappingContext.SourceMapping mapping;
			readonly string target;
			readonly string source;

			public MappedSegment(SourceMappingContext.SourceMapping mapping, string target, string source)
			{
				this.mapping = mapping;
				this.target = target;
				this.source = source;
			}

			public override string ToString()
			{
				// Shows the direction of the mapping, so source "a" and target "b" give "a => b".
				return source + " => " + target;
			}

			public override string Source
			{
				get { return source; }
			}

			public override string Target
			{
				get { return target; }
			}
		}
	}
}

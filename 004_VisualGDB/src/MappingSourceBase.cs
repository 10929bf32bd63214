internal partial class MappingSourceBase : IMappingSource
{
	public abstract partial class MappingEntry
	{
		/// <summary>
		/// An entry with source text only, whose TargetText is always null.
		/// </summary>
		public class SimpleMappingEntry : MappingEntry
		{
			public SimpleMappingEntry(string source)
			{
				this.source = source;
			}

			public override string SourceText
			{
				get { return source; }
			}

			public override string TargetText
			{
				get { return null; }
			}

			string source;
		}

		/// <summary>
		/// An entry that pairs a source with a target and prints as "source =&gt; target". The
		/// constructor takes target before source, so argument order matters at call sites.
		/// </summary>
		public class PairMappingEntry : MappingEntry
		{
			public PairMappingEntry(MappingProviders.Provider provider, string target, string source)
			{
				this.provider = provider;
				this.target = target;
				this.source = source;
			}

			public override string ToString()
			{
				// For example, source "/usr/include" and target "C:\inc" print as "/usr/include =>
				// C:\inc".
				return source + " => " + target;
			}

			public override string SourceLabel
			{
				get { return source; }
			}

			public override string TargetText
			{
				get { return target; }
			}

			MappingProviders.Provider provider;
			string target;
			string source;
		}
	}
}

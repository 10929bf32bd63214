using System.Collections.Generic;

/// <summary>
/// A clang-format settings document: a list of keyed entries, each either a scalar value (Entry.Scalar)
/// or a mapping of child entries (Entry.Mapping).
/// </summary>
public class ClangFormatSettingsDocument
{
	public List<Entry> c = new List<Entry>();

	public abstract class Entry
	{
		//The key of the entry
		public string c;

		public class Scalar : Entry
		{
			//The scalar value
			public new string c;

			public Scalar()
			{
			}

			public Scalar(string key, string value)
			{
				base.c = key;
				c = value;
			}
		}

		public class Mapping : Entry
		{
			//The child entries
			public Entry[] b;
		}
	}
}

using System.Collections.Generic;

/// <summary>
/// A clang-format settings document: a list of keyed entries, each either a scalar value (a.b)
/// or a mapping of child entries (a.d).
/// </summary>
public class dc1
{
	public List<a> c = new List<a>();

	public abstract class a
	{
		//The key of the entry
		public string c;

		public class b : a
		{
			//The scalar value
			public new string c;

			public b()
			{
			}

			public b(string key, string value)
			{
				base.c = key;
				c = value;
			}
		}

		public class d : a
		{
			//The child entries
			public a[] b;
		}
	}
}

using System.Collections.Generic;

/// <summary>
/// The entities that the code-sense engine exported for one file (CppSession.GetDependencyData):
/// for each its unique name, qualified name and kind. The data is a count followed by one record
/// per entity: the unique name and the qualified name as length-prefixed UTF-8 strings, then the
/// kind as a 4-byte int.
/// </summary>
public class Document2
{
	public class EntityEntry
	{
		/// <summary>
		/// The qualified name ("ns::A::f").
		/// </summary>
		public string h;

		/// <summary>
		/// The unique name ("ns::A::f(int)"), the key of the entity's values.
		/// </summary>
		public string k;

		public SymbolKind Kind;

		public override string ToString()
		{
			return k;
		}
	}

	/// <summary>
	/// The entities by unique name.
	/// </summary>
	public readonly Dictionary<string, EntityEntry> a = new Dictionary<string, EntityEntry>();

	/// <summary>
	/// Decodes exported data; null (no data) gives an empty document, truncated data throws.
	/// </summary>
	public static Document2 y(byte[] data)
	{
		var result = new Document2();
		if (data == null)
			return result;
		int offset = 0;
		int count = RawTableRecord.ReadInt(data, ref offset);
		for (int i = 0; i < count; i++)
		{
			var entry = new EntityEntry();
			entry.k = RawTableRecord.ReadString(data, ref offset);
			entry.h = RawTableRecord.ReadString(data, ref offset);
			entry.Kind = (SymbolKind)RawTableRecord.ReadInt(data, ref offset);
			result.a[entry.k] = entry;
		}
		return result;
	}
}

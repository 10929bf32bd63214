using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The entities that the code-sense engine exported for one file (CppSession.GetDependencyData,
/// IncludeGraphHandle.f_2): for each its id, unique name, qualified name and kind, then the blocks
/// that the export flags asked for. The data is a count followed by one record per entity: the id
/// as a 4-byte int, the unique name and the qualified name as length-prefixed UTF-8 strings, then
/// the kind as a 4-byte int. Each block follows as a 4-byte count (-1: the block was not exported)
/// and its records, in this order: the entity ranges (t), the entity declarations (x), the syntax
/// tree block (d1) and the segments. Data that ends before a block leaves it and the blocks after
/// it out.
/// </summary>
public class Document2
{
	public class EntityEntry
	{
		public uint Id;

		/// <summary>
		/// The qualified name ("ns::A::f").
		/// </summary>
		public string h;

		/// <summary>
		/// The unique name ("ns::A::f(int)"), the key of the entity's values.
		/// </summary>
		public string k;

		public SymbolKind Kind;

		/// <summary>
		/// The unique name, as the engine's symbol lookups name the entity (SymbolInfo.Name).
		/// </summary>
		public string SymbolKey => k;

		/// <summary>
		/// The name without its scope ("f" for "ns::A::f", "~A" for a destructor).
		/// </summary>
		public string ShortName => Localizer.t(h)?.Segments.LastOrDefault().Name;

		/// <summary>
		/// The unique name described with the given flags: for "ns::A::f(int)" with
		/// MemberFlags.h (no scope), "f(int)".
		/// </summary>
		public string b(MemberFlags flags)
		{
			return Localizer.i(k ?? h, flags);
		}

		public override string ToString()
		{
			return k;
		}
	}

	/// <summary>
	/// The entity range block: where each entity of the file starts and ends (byte offsets).
	/// </summary>
	public class EntityIndex
	{
		/// <summary>
		/// What the engine marks on an entity's range.
		/// </summary>
		[System.Flags]
		public enum RangeFlags
		{
			None = 0,
			Lambda = 1,
			/// <summary>
			/// The range is a declaration (it ends with a semicolon), not a definition with a body.
			/// </summary>
			Declaration = 2,
		}

		public struct EntityRange
		{
			/// <summary>
			/// The entity's id; its top two bits carry its access level (EntityAccess).
			/// </summary>
			public uint Address;

			public int StartOffset;

			/// <summary>
			/// The last byte of the range (inclusive).
			/// </summary>
			public int EndOffset;

			/// <summary>
			/// Where the entity's body starts, counted forward from StartOffset; -1 for none.
			/// </summary>
			public int InnerStartDelta;

			/// <summary>
			/// Where the entity's body ends, counted back from EndOffset; -1 for none.
			/// </summary>
			public int InnerEndDelta;

			public RangeFlags Flags;

			public bool Has(RangeFlags flag) => (Flags & flag) == flag;

			public bool Contains(int offset) => offset >= StartOffset && offset <= EndOffset;
		}

		public readonly List<EntityRange> Ranges = new List<EntityRange>();
	}

	/// <summary>
	/// What the engine declared an entity as: its kind and the id of its syntax tree record in d1
	/// (uint.MaxValue: it has none). An entity without a declaration reads as default (kind 0).
	/// </summary>
	public struct EntityDeclaration
	{
		public SymbolKind b;
		public uint i;
	}

	/// <summary>
	/// The syntax tree block: for each entity that holds members (a class, a struct, a namespace),
	/// the members it holds.
	/// </summary>
	public class EntityDetails
	{
		public class MemberDetails
		{
			public class MemberRelation
			{
				/// <summary>
				/// The member's entity id.
				/// </summary>
				public uint e;

				public SymbolKind lcj;
			}

			/// <summary>
			/// The members, in the order they are declared.
			/// </summary>
			public MemberRelation[] c;

			/// <summary>
			/// The entity that holds the members, and its kind.
			/// </summary>
			public uint e;
			public SymbolKind f;
		}

		/// <summary>
		/// The records by their own id (EntityDeclaration.i).
		/// </summary>
		public readonly Dictionary<uint, MemberDetails> b = new Dictionary<uint, MemberDetails>();

		/// <summary>
		/// The members of an entity; null when it holds none.
		/// </summary>
		public MemberDetails.MemberRelation[] e(uint entityId)
		{
			foreach (var details in b.Values)
				if (details.e == entityId)
					return details.c;
			return null;
		}
	}

	/// <summary>
	/// One segment of the file that the engine reports in parts (fragments), each a range of byte
	/// offsets.
	/// </summary>
	public class SegmentInfo
	{
		public struct FragmentRange
		{
			public int StartOffset;
			public int EndOffset;
		}

		public FragmentRange[] Fragments;
	}

	/// <summary>
	/// The entities by id.
	/// </summary>
	public readonly Dictionary<uint, EntityEntry> a = new Dictionary<uint, EntityEntry>();

	/// <summary>
	/// The entity range block; null when it was not exported.
	/// </summary>
	public EntityIndex t;

	/// <summary>
	/// The syntax tree block; null when it was not exported.
	/// </summary>
	public EntityDetails d1;

	public SegmentInfo[] Segments;

	readonly Dictionary<uint, EntityDeclaration> _Declarations = new Dictionary<uint, EntityDeclaration>();

	public EntityIndex Entities => t;

	/// <summary>
	/// The entity with the given id; an entity the data does not name gives an entry without names.
	/// </summary>
	public EntityEntry w(uint id)
	{
		EntityEntry entry;
		if (a.TryGetValue(id, out entry))
			return entry;
		return new EntityEntry { Id = id };
	}

	/// <summary>
	/// The innermost entity range that holds a byte offset; an empty range (start and end 0) when
	/// none does or no range block was exported.
	/// </summary>
	public EntityIndex.EntityRange FindRange(int offset)
	{
		var result = default(EntityIndex.EntityRange);
		bool found = false;
		foreach (var range in t?.Ranges ?? new List<EntityIndex.EntityRange>())
			if (range.Contains(offset) && (!found || range.EndOffset - range.StartOffset < result.EndOffset - result.StartOffset))
			{
				result = range;
				found = true;
			}
		return result;
	}

	/// <summary>
	/// The declaration of the entity with the given id; default when it has none.
	/// </summary>
	public EntityDeclaration x(uint id)
	{
		EntityDeclaration declaration;
		_Declarations.TryGetValue(id, out declaration);
		return declaration;
	}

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
			entry.Id = (uint)RawTableRecord.ReadInt(data, ref offset);
			entry.k = RawTableRecord.ReadString(data, ref offset);
			entry.h = RawTableRecord.ReadString(data, ref offset);
			entry.Kind = (SymbolKind)RawTableRecord.ReadInt(data, ref offset);
			result.a[entry.Id] = entry;
		}

		count = ReadBlockCount(data, ref offset);
		if (count >= 0)
		{
			result.t = new EntityIndex();
			for (int i = 0; i < count; i++)
			{
				var range = new EntityIndex.EntityRange();
				range.Address = (uint)RawTableRecord.ReadInt(data, ref offset);
				range.StartOffset = RawTableRecord.ReadInt(data, ref offset);
				range.EndOffset = RawTableRecord.ReadInt(data, ref offset);
				range.InnerStartDelta = RawTableRecord.ReadInt(data, ref offset);
				range.InnerEndDelta = RawTableRecord.ReadInt(data, ref offset);
				range.Flags = (EntityIndex.RangeFlags)RawTableRecord.ReadInt(data, ref offset);
				result.t.Ranges.Add(range);
			}
		}

		count = ReadBlockCount(data, ref offset);
		for (int i = 0; i < count; i++)
		{
			uint id = (uint)RawTableRecord.ReadInt(data, ref offset);
			var declaration = new EntityDeclaration();
			declaration.b = (SymbolKind)RawTableRecord.ReadInt(data, ref offset);
			declaration.i = (uint)RawTableRecord.ReadInt(data, ref offset);
			result._Declarations[id] = declaration;
		}

		count = ReadBlockCount(data, ref offset);
		if (count >= 0)
		{
			result.d1 = new EntityDetails();
			for (int i = 0; i < count; i++)
			{
				uint id = (uint)RawTableRecord.ReadInt(data, ref offset);
				var details = new EntityDetails.MemberDetails();
				details.e = (uint)RawTableRecord.ReadInt(data, ref offset);
				details.f = (SymbolKind)RawTableRecord.ReadInt(data, ref offset);
				details.c = new EntityDetails.MemberDetails.MemberRelation[RawTableRecord.ReadInt(data, ref offset)];
				for (int j = 0; j < details.c.Length; j++)
				{
					details.c[j] = new EntityDetails.MemberDetails.MemberRelation();
					details.c[j].e = (uint)RawTableRecord.ReadInt(data, ref offset);
					details.c[j].lcj = (SymbolKind)RawTableRecord.ReadInt(data, ref offset);
				}
				result.d1.b[id] = details;
			}
		}

		count = ReadBlockCount(data, ref offset);
		if (count >= 0)
		{
			result.Segments = new SegmentInfo[count];
			for (int i = 0; i < count; i++)
			{
				result.Segments[i] = new SegmentInfo { Fragments = new SegmentInfo.FragmentRange[RawTableRecord.ReadInt(data, ref offset)] };
				for (int j = 0; j < result.Segments[i].Fragments.Length; j++)
				{
					result.Segments[i].Fragments[j].StartOffset = RawTableRecord.ReadInt(data, ref offset);
					result.Segments[i].Fragments[j].EndOffset = RawTableRecord.ReadInt(data, ref offset);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The record count of the next block; -1 when the block was not exported or the data ends
	/// before it.
	/// </summary>
	static int ReadBlockCount(byte[] data, ref int offset)
	{
		if (offset >= data.Length)
			return -1;
		return RawTableRecord.ReadInt(data, ref offset);
	}
}

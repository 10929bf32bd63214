using System.Collections.Generic;
using System.IO;
using ZalmeZa.ELFParser;

/// <summary>
/// A type from the debug information: its kind, name, size, the type it is built on (the target
/// of a pointer, typedef or qualifier, the element of an array) and where it is declared.
/// </summary>
public class Definition
{
	public readonly DwarfConstants.dwarf_tag Tag;
	public readonly string Name;
	/// <summary>
	/// The file that declares the type; null when unknown.
	/// </summary>
	public readonly string filePath;
	/// <summary>
	/// Only a declaration of the type (no members or size); a full definition replaces it.
	/// </summary>
	public readonly bool _isCopy;
	/// <summary>
	/// For an array, the number of elements (0 when open).
	/// </summary>
	public readonly int ElementCount;

	readonly int? _DeclaredSize;
	EntityId _BaseTypeId;
	Definition _BaseType;
	Scope _Resolver;
	int? _Size;
	bool _SizeComputed;

	public TypeCollection Collection { get; private set; }
	public EntityId Identity { get; private set; }

	public Definition(DwarfConstants.dwarf_tag tag, string name, int? declaredSize, EntityId baseTypeId, int elementCount, string filePath, bool isDeclaration)
	{
		Tag = tag;
		Name = name;
		_DeclaredSize = declaredSize;
		_BaseTypeId = baseTypeId;
		ElementCount = elementCount;
		this.filePath = filePath;
		_isCopy = isDeclaration;
	}

	public Definition BaseType
	{
		get
		{
			if (_BaseType == null && _BaseTypeId.IsValid)
				_BaseType = (_BaseTypeId.IsLocal ? Collection : _Resolver)?.FindType(_BaseTypeId);
			return _BaseType;
		}
	}

	/// <summary>
	/// The size in bytes: as declared, else that of the type a typedef or qualifier names, else
	/// element size times count for an array; null when unknown.
	/// </summary>
	public int? ByteSize
	{
		get
		{
			if (!_SizeComputed)
			{
				_Size = ComputeSize(new TypeWalker());
				_SizeComputed = true;
			}
			return _Size;
		}
	}

	int? ComputeSize(TypeWalker walker)
	{
		if (_DeclaredSize.HasValue)
			return _DeclaredSize;
		if (!walker.Enter(this))
			return null;
		switch (Tag)
		{
			case DwarfConstants.dwarf_tag.DW_TAG_typedef:
			case DwarfConstants.dwarf_tag.DW_TAG_const_type:
			case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
			case DwarfConstants.dwarf_tag.DW_TAG_restrict_type:
			case DwarfConstants.dwarf_tag.DW_TAG_atomic_type:
				return BaseType?.ComputeSize(walker);
			case DwarfConstants.dwarf_tag.DW_TAG_array_type:
				return BaseType?.ComputeSize(walker) * ElementCount;
			default:
				return null;
		}
	}

	internal void AttachToCollection(TypeCollection collection, EntityId id)
	{
		Collection = collection;
		Identity = id;
	}

	/// <summary>
	/// Links the type to the one it is built on and, while a ResolveScope merges the types of all
	/// units, gives it its global identity there.
	/// </summary>
	internal void EstablishLinks(Scope scope)
	{
		_Resolver = scope;
		_ = BaseType;
		if (scope is TypeDictionary.ResolveScope merged)
			Identity = merged.Add(this);
	}

	/// <summary>
	/// Forgets the size computed before the links were made.
	/// </summary>
	internal void InvalidateRefCache(TypeWalker walker)
	{
		if (walker.Enter(this))
			_SizeComputed = false;
	}

	internal void FinishRead(Scope scope)
	{
		_Size = ComputeSize(new TypeWalker());
		_SizeComputed = true;
	}

	internal void Write(BinaryWriter w)
	{
		w.Write((ushort)Tag);
		w.Write(Name ?? "");
		w.Write(filePath ?? "");
		w.Write(_isCopy);
		w.Write(_DeclaredSize ?? -1);
		w.Write(ElementCount);
		w.Write((BaseType?.Identity ?? EntityId.Invalid).Value);
	}

	internal static Definition Read(BinaryReader r, Scope resolver, EntityId identity)
	{
		var tag = (DwarfConstants.dwarf_tag)r.ReadUInt16();
		string name = r.ReadString(), file = r.ReadString();
		bool isCopy = r.ReadBoolean();
		int size = r.ReadInt32(), count = r.ReadInt32();
		var result = new Definition(tag, name == "" ? null : name, size < 0 ? null : size, EntityId.FromRaw(r.ReadUInt32()), count, file == "" ? null : file, isCopy);
		result._Resolver = resolver;
		result.Identity = identity;
		return result;
	}

	public override string ToString()
	{
		return string.Format("{0} {1}", Tag, Name ?? "(unnamed)");
	}

	/// <summary>
	/// Remembers the types a walk through base types has passed, so that a cycle ends it.
	/// </summary>
	public class TypeWalker
	{
		readonly HashSet<Definition> _Visited = new HashSet<Definition>();

		public bool Enter(Definition definition) => _Visited.Add(definition);
	}
}

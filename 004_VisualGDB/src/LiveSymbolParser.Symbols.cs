using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;
using ZalmeZa.ELFParser;

/// <summary>
/// The global variables and types of a program, read from the DWARF debug information of its ELF
/// file, as the live watch pins them to their addresses in the target's memory.
/// </summary>
public partial class LiveSymbolParser
{
	readonly DwarfReader _Reader;
	readonly DwarfType.Table _Types;
	readonly Dictionary<string, GlobalVariable> _Variables = new Dictionary<string, GlobalVariable>();
	readonly Dictionary<string, long> _TypeNames = new Dictionary<string, long>();

	struct GlobalVariable
	{
		public ulong Address;
		public long Type;
	}

	public LiveSymbolParser(string elfFile)
	{
		_Reader = new DwarfReader(elfFile);
		_Types = new DwarfType.Table(_Reader);
		foreach (var unit in _Reader.LoadUnits(FileFlags.Read).Symbols)
		{
			var tree = unit.LoadEntries(_Reader);
			_Types.AddUnit(tree, unit.LineProgram?.FileTable);
			if (tree.Root != null)
				AddGlobals(tree.Root, null);
		}
	}

	/// <summary>
	/// Variables with a fixed address, and named types, of a unit or a namespace (whose name
	/// prefixes theirs).
	/// </summary>
	void AddGlobals(DebugInfo.DieRecord scope, string prefix)
	{
		foreach (var entry in scope.Children)
		{
			string name = _Types.GetName(entry);
			switch (entry.Tag)
			{
				case DwarfConstants.dwarf_tag.DW_TAG_namespace:
					AddGlobals(entry, prefix + (name ?? "(anonymous namespace)") + "::");
					break;
				case DwarfConstants.dwarf_tag.DW_TAG_variable:
					var location = entry.GetBlock(DwarfConstants.dwarf_attribute.DW_AT_location);
					// Only a location that is one DW_OP_addr is an address in memory.
					if (location == null || location.Length < 2 || location[0] != 0x03)
						break;
					var declaration = entry;
					long specification = _Types.GetReference(entry, DwarfConstants.dwarf_attribute.DW_AT_specification);
					if (specification >= 0)
						declaration = scope.Children.FirstOrDefault(c => c.Offset == specification) ?? entry;
					name = name ?? _Types.GetName(declaration);
					if (name == null)
						break;
					ulong address = 0;
					for (int i = Math.Min(location.Length - 1, 8); i >= 1; i--)
						address = (address << 8) | location[i];
					_Variables[prefix + name] = new GlobalVariable { Address = address, Type = _Types.GetReference(declaration, DwarfConstants.dwarf_attribute.DW_AT_type) };
					break;
				case DwarfConstants.dwarf_tag.DW_TAG_structure_type:
				case DwarfConstants.dwarf_tag.DW_TAG_class_type:
				case DwarfConstants.dwarf_tag.DW_TAG_union_type:
				case DwarfConstants.dwarf_tag.DW_TAG_enumeration_type:
				case DwarfConstants.dwarf_tag.DW_TAG_typedef:
				case DwarfConstants.dwarf_tag.DW_TAG_base_type:
					if (name == null)
						break;
					// A full definition replaces a declaration of the same name.
					bool isDeclaration = entry.Attributes.ContainsKey(DwarfConstants.dwarf_attribute.DW_AT_declaration);
					if (!isDeclaration || !_TypeNames.ContainsKey(prefix + name))
						_TypeNames[prefix + name] = entry.Offset;
					break;
			}
		}
	}

	public IPinnedVariable LookupVariable(string name)
	{
		if (name == null || !_Variables.TryGetValue(name, out var variable))
			return null;
		return CreateVariable(this, _Types.FindType(variable.Type), variable.Address, new PinnedVariableExpression(name, "C"), new VariableInfo { Name = name });
	}

	/// <summary>
	/// A structure or union by its tag or a typedef naming it; other types are not described as
	/// pinned types and give null.
	/// </summary>
	public IPinnedVariableType LookupType(string name)
	{
		if (name == null || !_TypeNames.TryGetValue(name, out var offset))
			return null;
		var type = _Types.FindType(offset)?.Resolve() as DwarfType.StructType;
		return type == null ? null : StructTypeBase.Create(type);
	}

	public FileAndLine GetMemberLocation(DwarfType.StructType.Member member)
	{
		return member.DeclFile == null ? default(FileAndLine) : new FileAndLine(member.DeclFile, member.DeclLine - 1);
	}

	public void Dispose()
	{
		_Reader.Dispose();
	}

	/// <summary>
	/// The variable of the given type at the address; null (after logging why) for a type that
	/// cannot be watched, such as void or a function.
	/// </summary>
	static IPinnedVariable CreateVariable(IMemberLocationSource parser, DwarfType type, ulong address, PinnedVariableExpression expression, VariableInfo info)
	{
		switch (type?.Resolve())
		{
			case DwarfType.StructType structure:
				return new PinnedStructVariable(parser, expression, address, structure, info);
			case DwarfType.EnumType enumeration:
				return new PinnedEnumVariable(parser, expression, address, enumeration, enumeration.BaseType, info);
			case DwarfType.ScalarType scalar:
				return new PinnedScalarVariable(parser, expression, address, scalar, info);
			case DwarfType.Array array:
				return new PinnedArrayVariable(parser, expression, address, array, info);
			default:
				Diagnostics2.Log.Warning(string.Format("Cannot watch {0}: unsupported type {1}", expression, type?.Resolve()?.ToString() ?? "(unknown)"));
				return null;
		}
	}

	/// <summary>
	/// How a variable is shown: its name, its bits for a bitfield member and where it is
	/// declared.
	/// </summary>
	private class VariableInfo
	{
		public BitfieldMemberInfo Bitfield;
		public string Name;
		public FileAndLine Location;
	}

	/// <summary>
	/// A condition on the type of a variable.
	/// </summary>
	private class TypeFilter
	{
		readonly Func<DwarfType, bool> _Condition;

		public TypeFilter(Func<DwarfType, bool> condition)
		{
			_Condition = condition;
		}

		public bool Matches(DwarfTypeHandle type) => _Condition(type.Type);
	}

	private class MemberNotFoundException : Exception
	{
		public MemberNotFoundException(string typeName, string memberName)
			: base("'" + typeName + "' does not have a member '" + memberName + "'")
		{
		}
	}

	/// <summary>
	/// A variable at a fixed address: its size, its expression and how it is shown.
	/// </summary>
	private abstract class PinnedVariableBase
	{
		protected readonly IMemberLocationSource _Parser;
		readonly VariableInfo _Info;

		protected PinnedVariableBase(IMemberLocationSource parser, ulong address, int size, PinnedVariableExpression expression, string typeName, VariableInfo info)
		{
			_Parser = parser;
			Address = address;
			Size = size;
			Expression = expression;
			TypeName = typeName;
			_Info = info;
		}

		public ulong Address { get; }
		public int Size { get; }
		public PinnedVariableExpression Expression { get; }
		public string TypeName { get; }
		public string UserFriendlyName => _Info?.Name ?? Expression.ToString();
		public FileAndLine SourceLocation => _Info?.Location ?? default(FileAndLine);
		public BitfieldMemberInfo Bitfield => _Info?.Bitfield;

		protected abstract bool MatchesFilter(TypeFilter filter);
	}

	/// <summary>
	/// A variable of a base type or a pointer; it has no children.
	/// </summary>
	private class PinnedScalarVariable : PinnedVariableBase, IPinnedVariable
	{
		readonly DwarfType.ScalarType _Type;

		public PinnedScalarVariable(IMemberLocationSource parser, PinnedVariableExpression expression, ulong address, DwarfType.ScalarType type, VariableInfo info)
			: base(parser, address, type?.Size ?? 0, expression, type?.Name, info)
		{
			_Type = type;
		}

		public PinnedVariableType Type => PinnedVariableType.Scalar;

		public IPinnedVariable[] LookupChildren(ulong address) => new IPinnedVariable[0];

		public IPinnedVariable LookupSpecificChild(string name, ulong address = 0UL, bool throwIfNotFound = false)
		{
			if (throwIfNotFound)
				throw new MemberNotFoundException(TypeName, name);
			return null;
		}

		protected override bool MatchesFilter(TypeFilter filter) => filter.Matches(new DwarfTypeHandle(_Type));

		public override string ToString() => Expression.ToString();
	}

	/// <summary>
	/// An array; its children are its elements, named by their index.
	/// </summary>
	private class PinnedArrayVariable : PinnedVariableBase, IPinnedVariable
	{
		readonly DwarfType.Array _Type;

		public PinnedArrayVariable(IMemberLocationSource parser, PinnedVariableExpression expression, ulong address, DwarfType.Array type, VariableInfo info)
			: base(parser, address, type.GetSize() ?? 0, expression, type.Name, info)
		{
			_Type = type;
		}

		/// <summary>
		/// Shown as a structure is: its elements are its children.
		/// </summary>
		public PinnedVariableType Type => PinnedVariableType.Struct;

		public IPinnedVariable[] LookupChildren(ulong address)
		{
			var result = new List<IPinnedVariable>();
			for (int i = 0; i < _Type.Count; i++)
			{
				var element = GetElement(i);
				if (element != null)
					result.Add(element);
			}
			return result.ToArray();
		}

		IPinnedVariable GetElement(int index)
		{
			var elementType = _Type.Element?.Resolve();
			int size = elementType?.GetSize() ?? 0;
			if (size == 0 || index < 0 || index >= _Type.Count)
				return null;
			return CreateVariable(_Parser, elementType, Address + (ulong)index * (ulong)size, Expression.Derive("{0}[" + index + "]"), new VariableInfo { Name = "[" + index + "]" });
		}

		/// <summary>
		/// An element by its index, written as "[3]" or "3".
		/// </summary>
		public IPinnedVariable LookupSpecificChild(string name, ulong address = 0UL, bool throwIfNotFound = false)
		{
			int index;
			var element = int.TryParse(name?.Trim('[', ']'), out index) ? GetElement(index) : null;
			if (element == null && throwIfNotFound)
				throw new MemberNotFoundException(Expression.ToString(), name);
			return element;
		}

		protected override bool MatchesFilter(TypeFilter filter) => filter.Matches(new DwarfTypeHandle(_Type));

		public override string ToString() => Expression.ToString();
	}

	private abstract partial class StructTypeBase
	{
		private readonly DwarfType.StructType _StructType;
		private Dictionary<string, PinnedStructType.PinnedStructMember> _Members;

		protected StructTypeBase(DwarfType.StructType type)
		{
			_StructType = type;
		}

		public static IPinnedVariableStructType Create(DwarfType.StructType type) => new PinnedStructType(type);
	}
}

/*
 * Builds live-watch variables for enum and struct values taken from DWARF debug information, and
 * describes struct types by their members. A struct variable expands into children through
 * BuildChild, which resolves each member's type and size, works out the member's address from its
 * offset (adjusted for bitfields) and derives its expression text before calling
 * LiveSymbolParser.CreateVariable. PinnedStructType indexes named members for lookup by name and
 * lists them by offset. A member whose size or name cannot be found is logged and skipped, so the
 * rest of the struct can still be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;

public partial class LiveSymbolParser : ILiveSymbolParser, IDisposable, IMemberLocationSource
{
	private class PinnedEnumVariable : PinnedScalarVariable, IPinnedEnumVariable, IPinnedVariable
	{
		private readonly SimpleEnumValue[] _enumValues;

		public PinnedEnumVariable(IMemberLocationSource parser, PinnedVariableExpression expression, ulong address, DwarfType.EnumType enumType, DwarfType.ScalarType baseType, VariableInfo info)
			: base(parser, expression, address, baseType, info)
		{
			List<DwarfType.EnumType.EnumValue> values = enumType.Values;
			// When the enum type has no values list, EnumValues is null rather than an empty
			// array.
			_enumValues = values == null ? null : DataExtensions.ArraySelect(values, v => new SimpleEnumValue(v.Name, v.Value));
		}

		public SimpleEnumValue[] EnumValues => _enumValues;
	}

	private class PinnedStructVariable : PinnedVariableBase, IPinnedVariable
	{
		private readonly DwarfTypeHandle _type;

		public PinnedStructVariable(IMemberLocationSource parser, PinnedVariableExpression expression, ulong address, DwarfType.StructType type, VariableInfo info)
			: base(parser, address, type.Size.Value, expression, type.Name, info)
		{
			_type = type.GetHandle();
		}

		public PinnedVariableType Type => PinnedVariableType.Struct;

		public ScalarVariableType Subtype => ScalarVariableType.Void;

		public override string ToString() => Expression.ToString();

		public IPinnedVariable[] LookupChildren(ulong address)
		{
			return BuildChildren(_Parser, _type.As<DwarfType.StructType>(), Expression, Address, ".");
		}

		public static IPinnedVariable[] BuildChildren(IMemberLocationSource parser, DwarfType.StructType type, PinnedVariableExpression expression, ulong address, string separator = ".")
		{
			List<IPinnedVariable> children = new List<IPinnedVariable>();
			foreach (DwarfType.StructType.Member member in type.Members)
			{
				IPinnedVariable child = BuildChild(parser, type, member, expression, address, separator);
				if (child != null)
					children.Add(child);
			}

			// Children keep declaration order unless the user setting asks for case-insensitive
			// alphabetical order by display name.
			if (AppHost.ActionRunner.Settings.Embedded.LiveVariables.OrderStructFieldsAlphabetically)
				children.Sort((x, y) => StringComparer.InvariantCultureIgnoreCase.Compare(x.UserFriendlyName, y.UserFriendlyName));

			return children.ToArray();
		}

		public static IPinnedVariable BuildChild(IMemberLocationSource parser, DwarfType.StructType parentType, DwarfType.StructType.Member member, PinnedVariableExpression expression, ulong address, string separator = ".")
		{
			// The member type is resolved after lookup; a type that cannot be found gives a null
			// size and the member is skipped.
			DwarfType memberType = parentType.Types.FindType(member.Type)?.Resolve();
			int? size = memberType?.GetSize();
			if (!size.HasValue)
			{
				Diagnostics2.Log.Warning(string.Format("Unknown size for {0}::{1} (field at offset {2})", parentType.Name, member.Name, member.Offset));
				return null;
			}

			// Base-class members come before the name check because they are handled without a
			// name: the expression becomes a cast to the base type and the display name is the
			// type in brackets, such as "[Base]".
			if (member.IsBase)
				return LiveSymbolParser.CreateVariable(parser, memberType, address + (uint)member.Offset, expression.Derive("((" + memberType.Name + "){0})"), new VariableInfo { Name = "[" + memberType.Name + "]" });

			if (member.Name == null)
			{
				Diagnostics2.Log.Warning(string.Format("Unknown name field of {0} at offset {1}", parentType.Name, member.Offset));
				return null;
			}

			// FromDWARFTag can change offset through ref for bitfields, so the child's address
			// uses the adjusted value rather than member.Offset.
			int offset = member.Offset;
			VariableInfo info = new VariableInfo
			{
				Name = member.Name,
				Location = parser.GetMemberLocation(member),
				Bitfield = BitfieldMemberInfo.FromDWARFTag(member.ByteSize, member.BitSize, member.BitOffset, size.Value, ref offset)
			};
			// The parent expression is wrapped with the separator and the member name; with "."
			// and a member count this gives "{0}.count".
			return LiveSymbolParser.CreateVariable(parser, memberType, address + (uint)offset, expression.Derive("{0}" + separator + member.Name), info);
		}

		protected override bool MatchesFilter(TypeFilter filter)
		{
			return filter.Matches(_type);
		}

		public IPinnedVariable LookupSpecificChild(string name, ulong address = 0UL, bool throwIfNotFound = false)
		{
			DwarfType.StructType structType = _type.As<DwarfType.StructType>();
			DwarfType.StructType.Member member = structType.Members.FirstOrDefault(m => m.Name == name);
			// A missing member is detected through a null Name on the result, so a member with a
			// null name is reported the same way; throwIfNotFound chooses between throwing and
			// returning null.
			if (member.Name == null)
			{
				if (throwIfNotFound)
					throw new MemberNotFoundException(structType.Name, name);
				return null;
			}

			return BuildChild(_Parser, structType, member, Expression, Address, ".");
		}
	}

	private abstract partial class StructTypeBase
	{
		private class PinnedStructType : StructTypeBase, IPinnedVariableStructType, IPinnedVariableType
		{
			private readonly DwarfType.StructType _type;

			public PinnedStructType(DwarfType.StructType type)
				: base(type)
			{
				_type = type;
				IEnumerable<DwarfType.StructType.Member> namedMembers = type.Members?.Where(m => m.Name != null);
				// Only named members are indexed. If Members is null then _Members stays null, and
				// AllMembers returns an empty array in that case.
				_Members = namedMembers == null ? null : DataExtensions.ToOverridingDictionary<string, PinnedStructMember, DwarfType.StructType.Member>(namedMembers, m => m.Name, CreateMember, null);
			}

			public override string ToString() => _type.Name;

			public IPinnedVariableStructMember LookupMember(string name, bool throwIfMissing)
			{
				PinnedStructMember member = DataExtensions.GetOrDefault(_Members, name);
				if (member == null && throwIfMissing)
					throw new Exception("'" + _type.Name + "' does not have a member '" + name + "'");
				return member;
			}

			/// <summary>
			/// A new array sorted by offset is built on each read.
			/// </summary>
			public IPinnedVariableStructMember[] AllMembers => _Members == null ? new IPinnedVariableStructMember[0] : _Members.Values.OrderBy(m => m.Offset).ToArray();

			private PinnedStructMember CreateMember(DwarfType.StructType.Member member)
			{
				return new PinnedStructMember(this, member);
			}

			internal class PinnedStructMember : IPinnedVariableStructMember
			{
				private readonly PinnedStructType _owner;
				private readonly DwarfType.StructType.Member _member;

				public PinnedStructMember(PinnedStructType owner, DwarfType.StructType.Member member)
				{
					_owner = owner;
					_member = member;
				}

				public uint Offset => (uint)_member.Offset;

				public string Name => _member.Name;

				/// <summary>
				/// Size falls back to 0 when the type table, the member type or its size is
				/// unavailable.
				/// </summary>
				public int Size => _owner._StructType.Types?.FindType(_member.Type)?.GetSize() ?? 0;
			}
		}
	}
}

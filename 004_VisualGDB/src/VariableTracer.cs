/*
 * Produces a traced child entry for each member of a struct type. Each member's type is resolved
 * and sized. A member of unknown or zero size becomes a TraceHelpers.f entry with an explanatory
 * message instead of being traced. Every other member gets an accessor for either a plain offset
 * or a bitfield, and also a declaration location when that location is valid.
 */
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

public partial class VariableTracer
{
	public static partial class TraceHelpers
	{
		private class TracedMember : n
		{
			private readonly DwarfType.StructType _structType;

			public TracedMember(VariableTracer tracer, DwarfType.StructType structType, string name, hy2 flags, TraceHelpers.a accessor)
				: base(tracer, structType, name, AddStructFlag(flags), accessor)
			{
				_structType = structType;
			}

			private static hy2 AddStructFlag(hy2 flags)
			{
				// Every traced struct has hy2.k added to whatever flags the caller passed.
				return flags | hy2.k;
			}

			protected override IEnumerable<TraceHelpers.l> BuildMembers()
			{
				List<TraceHelpers.l> result = new List<TraceHelpers.l>();
				// A null member list is treated as empty, so a struct with no members yields no
				// entries.
				foreach (DwarfType.StructType.Member member in DataExtensions.EnsureNotNull<DwarfType.StructType.Member>(_structType.Members))
				{
					DwarfType memberType = _structType.Types.FindType(member.Type)?.Resolve();
					int? knownSize = memberType?.GetSize();
					int size = knownSize ?? -1;
					// Base members are named after their type in brackets; an unnamed member gets
					// a placeholder built from its offset.
					string name = member.IsBase ? "[" + memberType?.Name + "]" : member.Name;
					if (name == null)
						name = string.Format("<anonymous member at offset {0}>", member.Offset);

					if (size < 0)
						result.Add(new TraceHelpers.f(hvo, null, name, "unknown type size for '" + name + "'"));
					else if (size == 0)
						result.Add(new TraceHelpers.f(hvo, null, name, "cannot trace '" + name + "' because sizeof(" + memberType?.Name + ") == 0"));
					else
					{
						ph memberAccessor;
						// A negative BitOffset marks an ordinary member; otherwise FromDWARFTag
						// may adjust the offset through ref before the bitfield accessor is built.
						if (member.BitOffset < 0)
							memberAccessor = new ph.bhc(member.Offset);
						else
						{
							int offset = member.Offset;
							BitfieldMemberInfo bitfield = BitfieldMemberInfo.FromDWARFTag(member.ByteSize, member.BitSize, member.BitOffset, size, ref offset);
							memberAccessor = new ph.bhd(offset, bitfield);
						}

						TraceHelpers.l traced = TraceHelpers.e(hvo, memberType, name, hy2.j, new TraceHelpers.a(ctx => memberAccessor));
						FileAndLine location = new FileAndLine(hvo.d?.a(member.DeclFileIndex), member.DeclLine - 1);
						// The location is attached only when it is valid, so members without
						// usable declaration data keep no SourceLocation.
						if (location.IsValid)
							traced.SourceLocation = location;
						result.Add(traced);
					}
				}

				return result;
			}
		}
	}
}

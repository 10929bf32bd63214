/*
 * Lists the heap blocks attached for one kernel object type as live-watch children. Each block is
 * kept once, keyed by the block itself, and every listing or count first drops blocks marked
 * removed. An ObjectNode builds its rows from two sources: header bytes last read for its block,
 * at offsets from the source's HeapParams, and promoted struct fields read now from target memory.
 * The struct type is looked up in the debug symbols once, when first needed. AttachObject and the
 * readers share a lock on the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// The kernel objects of one type (threads, mutexes, ...) found on the heap. Each object shows
    /// its state, flags and attributes by the schema's named constants, and the schema's promoted
    /// fields of its struct.
    /// </summary>
    class ObjectListNode : ILiveWatchNode
    {
        readonly NodeSource _Source;
        public readonly RTXObjectSchema.ObjectTypeDefinition Definition;
        /// <summary>
        /// Keyed by block so that attaching the same block again keeps its existing node.
        /// </summary>
        readonly Dictionary<ObservedHeapBlock, ObjectNode> _Objects = new Dictionary<ObservedHeapBlock, ObjectNode>();
        IPinnedVariableStructType _StructType;
        /// <summary>
        /// A separate flag lets a failed lookup (null) be remembered too, so it is not retried on
        /// every read.
        /// </summary>
        bool _StructTypeResolved;

        public ObjectListNode(NodeSource source, RTXObjectSchema.ObjectTypeDefinition definition)
        {
            _Source = source;
            Definition = definition;
        }

        internal IPinnedVariableStructType StructType
        {
            get
            {
                // A null StructName or a type that is not a struct leaves this null, and every
                // promoted field then shows "(unknown field)".
                if (!_StructTypeResolved && Definition.StructName != null)
                    _StructType = _Source.Engine.Symbols.LookupType(Definition.StructName) as IPinnedVariableStructType;
                _StructTypeResolved = true;
                return _StructType;
            }
        }

        public void AttachObject(ObservedHeapBlock block)
        {
            lock (_Objects)
                if (!_Objects.ContainsKey(block))
                    _Objects[block] = new ObjectNode(this, block);
        }

        ObjectNode[] LiveObjects()
        {
            lock (_Objects)
            {
                // The removed keys are copied with ToArray first, because a dictionary can't be
                // changed while it is being enumerated.
                foreach (var removed in _Objects.Keys.Where(b => b.IsRemoved).ToArray())
                    _Objects.Remove(removed);
                // Sorting by address keeps the child order stable between refreshes.
                return _Objects.Values.OrderBy(o => o.Block.Address).ToArray();
            }
        }

        /// <summary>
        /// Counting also prunes removed blocks, like every other LiveObjects call.
        /// </summary>
        public bool IsEmpty => LiveObjects().Length == 0;

        public string UniqueID => "objects:" + Definition.ID;
        public string Name => Definition.ListName ?? Definition.StructName;
        public string RawType => Definition.StructName;
        public LiveWatchNodeIcon Icon => Definition.Icon;

        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => LiveObjects();

        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
        {
            return new LiveWatchNodeState { Value = string.Format("{0} objects", LiveObjects().Length) };
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Names the value by the constant that equals it, or gives it in hex.
        /// </summary>
        internal static string FormatConstant(RTXObjectSchema.NamedConstant[] constants, byte value)
        {
            // The first matching constant wins; with no match or no constants, value 3 prints
            // "0x03".
            foreach (var c in constants ?? new RTXObjectSchema.NamedConstant[0])
                if (c.ByteValue == value)
                    return c.Name;
            return string.Format("0x{0:x2}", value);
        }

        /// <summary>
        /// Names each set flag by its constant; bits without a constant are given in hex.
        /// </summary>
        internal static string FormatFlags(RTXObjectSchema.NamedConstant[] constants, byte value)
        {
            var names = new List<string>();
            int rest = value;
            // Zero-valued constants are skipped, since they would match every value. Example:
            // A=0x01, B=0x04 and value 0x07 give "A | B | 0x02".
            foreach (var c in constants ?? new RTXObjectSchema.NamedConstant[0])
                if (c.ByteValue != 0 && (value & c.ByteValue) == c.ByteValue)
                {
                    names.Add(c.Name);
                    // Clears the bits a constant covers, so only bits without a name are left for
                    // the hex part.
                    rest &= ~c.ByteValue;
                }
            if (rest != 0)
                names.Add(string.Format("0x{0:x2}", rest));
            // A value of 0 with no bits set prints "0".
            return names.Count == 0 ? "0" : string.Join(" | ", names);
        }

        /// <summary>
        /// A row with a fixed name and a value text.
        /// </summary>
        internal class ValueNode : ILiveWatchNode
        {
            readonly string _Value;

            public ValueNode(string uniqueID, string name, string value)
            {
                UniqueID = uniqueID;
                Name = name;
                _Value = value;
            }

            public string UniqueID { get; }
            public string Name { get; }
            public string RawType => null;
            public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.None;
            public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => null;
            public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context) => new LiveWatchNodeState { Value = _Value };

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// One kernel object; its rows are built from the last header read and from the promoted
        /// fields read now.
        /// </summary>
        internal class ObjectNode : ILiveWatchNode
        {
            readonly ObjectListNode _List;
            public readonly ObservedHeapBlock Block;

            public ObjectNode(ObjectListNode list, ObservedHeapBlock block)
            {
                _List = list;
                Block = block;
            }

            byte HeaderByte(int offset)
            {
                var header = Block.LastKnownHeaderValue;
                // A missing header, or an offset past its end, reads as 0 and is then formatted
                // like any other byte.
                return header != null && offset < header.Length ? header[offset] : (byte)0;
            }

            IEnumerable<ValueNode> BuildRows(out List<string> summary)
            {
                var heap = _List._Source.HeapParams;
                var def = _List.Definition;
                var rows = new List<ValueNode>();
                summary = new List<string>();
                // Each header row appears only when the schema defines its constants, and only the
                // state goes into the summary.
                if (def.States != null)
                {
                    string state = FormatConstant(def.States, HeaderByte(heap.ObjectStateOffset));
                    rows.Add(new ValueNode(UniqueID + "/state", "State", state));
                    summary.Add(state);
                }
                if (def.Flags != null)
                    rows.Add(new ValueNode(UniqueID + "/flags", "Flags", FormatFlags(def.Flags, HeaderByte(heap.ObjectFlagsOffset))));
                if (def.Attributes != null)
                    rows.Add(new ValueNode(UniqueID + "/attr", "Attributes", FormatFlags(def.Attributes, HeaderByte(heap.ObjectAttrOffset))));

                var structType = _List.StructType;
                foreach (var field in def.PromotedFields ?? new PromotedField[0])
                {
                    var member = structType?.LookupMember(field.FieldName);
                    string value;
                    // The member must lie inside the block: offset 8 and size 4 need a Block.Size
                    // of at least 12.
                    if (member == null || member.Size == 0 || member.Offset + (ulong)member.Size > Block.Size)
                        value = "(unknown field)";
                    else
                    {
                        var raw = _List._Source.Engine.Memory.ReadMemory(Block.Address + member.Offset, member.Size);
                        if (raw.Value == null)
                            value = "(unreadable)";
                        else if (member.Size == 1 || member.Size == 2 || member.Size == 4 || member.Size == 8)
                            value = raw.ToUlong().ToString();
                        else
                            value = System.BitConverter.ToString(raw.Value);
                    }
                    rows.Add(new ValueNode(UniqueID + "/" + field.FieldName, field.UserFriendlyName ?? field.FieldName, value));
                    // Summary values follow row order: the state first, then the flagged promoted
                    // fields in schema order.
                    if (field.UsedInSummaryLine)
                        summary.Add(value);
                }
                return rows;
            }

            /// <summary>
            /// The block address is in lowercase hex without a prefix, so each object's ID stays
            /// the same for as long as its block does.
            /// </summary>
            public string UniqueID => _List.UniqueID + "/" + Block.Address.ToString("x");
            public string Name => Block.Name;
            public string RawType => _List.Definition.StructName;
            public LiveWatchNodeIcon Icon => _List.Definition.Icon;

            /// <summary>
            /// Rows are rebuilt on every request, so promoted fields are read from memory each
            /// time.
            /// </summary>
            public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => BuildRows(out _).ToArray();

            public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
            {
                BuildRows(out var summary);
                // SummaryFormat receives the summary values as positional arguments {0}, {1} and
                // so on; without a format they are joined with commas.
                string text = _List.Definition.SummaryFormat != null ? string.Format(_List.Definition.SummaryFormat, summary.ToArray()) : string.Join(", ", summary);
                return new LiveWatchNodeState { Value = text };
            }

            public void Dispose()
            {
            }
        }
    }
}

/*
 * Builds a tree of traceable data items from a debug type: the constructor makes the root Node,
 * and each Node works out its ID, type name, size, layout, views and whether it can be traced.
 * Children are created on demand by LoadChildren, one for an array's elements and one for a
 * pointer's target, each with its trace operand fixed when it is created. GetTraceSchemaNode turns
 * a node into a schema value, and only the root asks the disposition callback. StripQualifiers
 * sees through typedefs and qualifiers wherever a type's real kind or size is needed.
 */
using System;
using System.Linq;
using ZalmeZa.ELFParser;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// A variable or expression of a known debug type as a traceable data item (Value): its own
    /// bytes where the disposition callback says, the elements of an array and the target of a
    /// pointer as its children (a pointer to char as a zero-terminated string). The types carry no
    /// members here, so sourceFiles (the declarations' file table) is not needed for them, nor
    /// options (which globals to skip, what to expand) for a single item.
    /// </summary>
    public class TraceableItem
    {
        readonly ISettingsSource _Views;
        readonly Func<ITraceableDataItem, TraceOperand> _Disposition;

        public ITraceableDataItem Value { get; }

        public TraceableItem(string name, Definition type, ISettingsSource views, Func<ITraceableDataItem, TraceOperand> disposition, TracingOptions options, TraceFlags flags, SourceFileTable sourceFiles, SourceLine location)
        {
            _Views = views;
            _Disposition = disposition;
            // The root has no parent, so its UniqueID is just the name and its disposition comes
            // from the callback.
            Value = new Node(this, null, name, type, null, flags, location);
        }

        /// <summary>
        /// The type that a typedef or qualifier chain stands for.
        /// </summary>
        static Definition StripQualifiers(Definition type)
        {
            // For example, a typedef of const int leads through the typedef and the const to int;
            // a chain that ends without a base type returns null.
            while (type != null)
            {
                switch (type.Tag)
                {
                    case DwarfConstants.dwarf_tag.DW_TAG_typedef:
                    case DwarfConstants.dwarf_tag.DW_TAG_const_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_restrict_type:
                    case DwarfConstants.dwarf_tag.DW_TAG_atomic_type:
                        type = type.BaseType;
                        continue;
                }
                return type;
            }
            return null;
        }

        static string GetTypeName(Definition type)
        {
            if (type == null)
                return "void";
            // A typedef's own name is kept, so a typedef is not spelled out as the type it stands
            // for.
            if (type.Name != null)
                return type.Name;
            switch (type.Tag)
            {
                // An unnamed pointer to char gives "char *", and an array of 4 int gives "int[4]".
                case DwarfConstants.dwarf_tag.DW_TAG_pointer_type:
                    return GetTypeName(type.BaseType) + " *";
                case DwarfConstants.dwarf_tag.DW_TAG_array_type:
                    return GetTypeName(type.BaseType) + "[" + type.ElementCount + "]";
                case DwarfConstants.dwarf_tag.DW_TAG_const_type:
                    return "const " + GetTypeName(type.BaseType);
                case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
                    return "volatile " + GetTypeName(type.BaseType);
                default:
                    return "<" + type.Tag + ">";
            }
        }

        static bool IsCharacter(Definition type)
        {
            // Typedefs are stripped as well, so a typedef of unsigned char also counts as a
            // character.
            var name = StripQualifiers(type)?.Name;
            return name == "char" || name == "signed char" || name == "unsigned char";
        }

        class Node : ITraceableDataItem
        {
            readonly TraceableItem _Owner;
            readonly Node _Parent;
            readonly Definition _Type;
            readonly TraceOperand _FixedDisposition;
            readonly DataLayout _Layout;
            ITraceableDataItem[] _Children;

            public Node(TraceableItem owner, Node parent, string name, Definition type, TraceOperand fixedDisposition, TraceFlags flags, SourceLine location, DataLayout layout = null)
            {
                _Owner = owner;
                _Parent = parent;
                _Type = type;
                _FixedDisposition = fixedDisposition;
                Name = name;
                UniqueID = parent == null ? name : parent.UniqueID + "/" + name;
                Flags = flags;
                SourceLocation = location;
                TypeName = GetTypeName(type);

                var stripped = StripQualifiers(type);
                int? size = stripped?.ByteSize;
                Size = new DataSize(size ?? 0);
                // A layout passed in, such as the null-terminated one for a char target, takes
                // precedence; an array never gets a fixed layout because its data is described by
                // its element child.
                if (layout != null)
                    _Layout = layout;
                else if (stripped != null && stripped.Tag != DwarfConstants.dwarf_tag.DW_TAG_array_type && size.HasValue && size.Value > 0)
                    _Layout = new DataLayout.FixedSizeLayout(size.Value);

                // An array stays traceable even with no known size; any other type needs a
                // positive byte size to get a layout.
                if (stripped == null)
                    ReasonIfUntraceable = "The type of " + name + " is unknown";
                else if (_Layout == null && stripped.Tag != DwarfConstants.dwarf_tag.DW_TAG_array_type)
                    ReasonIfUntraceable = "The size of " + TypeName + " is unknown";

                // The views depend on the layout, and the first one is selected by default.
                Views = owner._Views.GetViews(_Layout);
                SelectedView = Views.FirstOrDefault();
            }

            public string Name { get; }
            public string UniqueID { get; }
            public string ReasonIfUntraceable { get; }
            public TraceFlags Flags { get; }
            public DataSize Size { get; }
            public string TypeName { get; }
            public ITraceableDataItemView[] Views { get; }
            public ITraceableDataItemView SelectedView { get; set; }
            /// <summary>
            /// Items with the same type name give the same key.
            /// </summary>
            public string ViewPersistenceKey => TypeName;
            public SourceLine SourceLocation { get; }

            /// <summary>
            /// An array has one child, its elements (Count elements, a stride apart); a pointer one,
            /// what it points to; other types none.
            /// </summary>
            public ITraceableDataItem[] LoadChildren()
            {
                // The children are built on the first call and cached after that.
                if (_Children != null)
                    return _Children;

                var stripped = StripQualifiers(_Type);
                var childFlags = TraceFlags.Traceable;
                // For example, int[8] with a 4-byte int gives one child "[8]" with ArrayOperand(8,
                // 4); an array whose count or element size is unknown gets no children.
                if (stripped?.Tag == DwarfConstants.dwarf_tag.DW_TAG_array_type && stripped.ElementCount > 0 && (StripQualifiers(stripped.BaseType)?.ByteSize ?? 0) > 0)
                {
                    var element = stripped.BaseType;
                    // The condition above ensures that the element's ByteSize has a value.
                    uint stride = (uint)StripQualifiers(element).ByteSize.Value;
                    _Children = new ITraceableDataItem[] { new Node(_Owner, this, "[" + stripped.ElementCount + "]", element, new TraceOperand.ArrayOperand((uint)stripped.ElementCount, stride), childFlags, default(SourceLine)) };
                }
                else if (stripped?.Tag == DwarfConstants.dwarf_tag.DW_TAG_pointer_type && stripped.BaseType != null)
                {
                    var target = stripped.BaseType;
                    // A character target is read as a zero-terminated string; any other target
                    // gets its layout from its own size in the Node constructor.
                    var layout = IsCharacter(target) ? new DataLayout.NullTerminatedLayout() : null;
                    // A pointer with no base type, such as a void pointer, fails the condition
                    // above and gets no child.
                    _Children = new ITraceableDataItem[] { new Node(_Owner, this, "*" + Name, target, new TraceOperand.PointerOperand(), childFlags, default(SourceLine), layout) };
                }
                else
                    _Children = new ITraceableDataItem[0];
                return _Children;
            }

            public ITracedValue GetTraceSchemaNode(SchemaReferences references)
            {
                // The root calls the callback on every call; each child uses the operand it was
                // given when it was created.
                var disposition = _Parent == null ? _Owner._Disposition(this) : _FixedDisposition;
                var details = new TraceDetails { Layout = _Layout, Disposition = disposition };
                // Children are created with a default SourceLine, so they have no path and get the
                // default location.
                var location = SourceLocation.FilePath == null ? default(global::SourceLocation) : new global::SourceLocation(SourceLocation.FilePath, SourceLocation.LineNumber);
                return new TracedValue(Name, UniqueID, TypeName, details, location, SelectedView as ITracedDataValueView);
            }

            /// <summary>
            /// For example, this gives "int * p" for an unnamed pointer to int named p.
            /// </summary>
            public override string ToString() => TypeName + " " + Name;
        }
    }
}

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// A traceable data item as it stands in a trace schema: its identity and type, where and how
    /// much it is read (Details), its declaration and the view its recorded values are shown in.
    /// </summary>
    public class TracedValue : ITracedValue
    {
        public TracedValue(string name, string uniqueID, string typeName, TraceDetails details, SourceLocation location, ITracedDataValueView valueView)
        {
            Name = name;
            UniqueID = uniqueID;
            TypeName = typeName;
            Details = details;
            Location = location;
            ValueView = valueView;
        }

        public string Name { get; }
        public string UniqueID { get; }
        public string TypeName { get; }
        public TraceDetails Details { get; }

        /// <summary>
        /// A schema value's members are the children of its schema node (DumpNode.Children); it
        /// holds no operand of its own.
        /// </summary>
        public TraceOperand Children => null;

        public SourceLocation Location { get; }
        public ITracedDataValueView ValueView { get; }

        /// <summary>
        /// A schema value has no recorded value; the restored RecordedVariableNode holds it.
        /// </summary>
        public string Value => null;

        public override string ToString() => Name;
    }
}

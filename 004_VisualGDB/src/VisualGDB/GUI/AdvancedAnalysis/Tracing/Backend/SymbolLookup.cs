using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// The data items chosen for tracing and how each is traced (Settings, one TraceSettings per
    /// item, by its UniqueID), turned into the trace schema (TopLevelTraceItems) that the trace
    /// programs are built from. The schema depends only on the items and the settings.
    /// </summary>
    public class SymbolLookup
    {
        public class SelectedItem
        {
            public readonly ITraceableDataItem Item;

            public SelectedItem(ITraceableDataItem item)
            {
                Item = item;
            }

            public override string ToString() => Item.Name;
        }

        TraceSettings[] _Settings;

        public SelectedItem[] TopLevelDataItems { get; }

        public SymbolLookup(ITraceableDataItem[] items)
        {
            TopLevelDataItems = items.Select(i => new SelectedItem(i)).ToArray();
            // A newly chosen item is traced deeply, in the view it has selected.
            _Settings = items.Select(i => new TraceSettings { ID = i.UniqueID, Mode = VariableTraceMode.Deep, View = i.SelectedView?.ID }).ToArray();
        }

        public event EventHandler SettingsChanged;

        public TraceSettings[] Settings
        {
            get => _Settings;
            set
            {
                _Settings = value;
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// One schema node for each item that is traced and can be: a Deep item with its children
        /// (each traced as its own settings say, by default Shallow: its own data only), a
        /// Shallow one alone.
        /// </summary>
        public DumpNode[] TopLevelTraceItems
        {
            get
            {
                var references = new SchemaReferences();
                var result = new List<DumpNode>();
                foreach (var entry in TopLevelDataItems)
                {
                    var settings = _Settings?.FirstOrDefault(s => s.ID == entry.Item.UniqueID);
                    var node = settings == null ? null : BuildNode(entry.Item, settings, references);
                    if (node != null)
                        result.Add(node);
                }
                return result.ToArray();
            }
        }

        static DumpNode BuildNode(ITraceableDataItem item, TraceSettings settings, SchemaReferences references)
        {
            if (settings.Mode == VariableTraceMode.None || item.ReasonIfUntraceable != null)
                return null;

            if (settings.View != null)
                item.SelectedView = item.Views.FirstOrDefault(v => v.ID == settings.View) ?? item.SelectedView;

            var value = item.GetTraceSchemaNode(references);
            var node = new DumpNode { Name = item.Name, Descriptor = value.Details, Node = value };
            if (settings.Mode == VariableTraceMode.Deep)
            {
                var children = new List<DumpNode>();
                foreach (var child in item.LoadChildren())
                {
                    var childSettings = settings.Children?.FirstOrDefault(s => s.ID == child.UniqueID) ?? new TraceSettings { ID = child.UniqueID, Mode = VariableTraceMode.Shallow };
                    var childNode = BuildNode(child, childSettings, references);
                    if (childNode != null)
                        children.Add(childNode);
                }
                node.Children = children.ToArray();
            }
            return node;
        }
    }
}

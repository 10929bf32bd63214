public partial class OutlineNodes {
    public abstract partial class OutlineNode {
        public partial class DefineNode : OutlineNodes.OutlineNode {
            public string Name {
                get {
                    return this.name;
                }
            }
            /// <summary>
            /// The start and end positions go to the base node and name becomes the text shown
            /// after "#define".
            /// </summary>
            public DefineNode(int start, int end, string name) : base(start, end) {
                this.name = name;
            }
            public override ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName VisibleName {
                get {
                    // NodeTypeAlwaysVisible keeps the "#define" label shown alongside the name;
                    // IncludeNode also uses it and RegionNode does not.
                    return new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName("#define", this.Name, ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.NodeTypeAlwaysVisible, null);
                }
            }
            public override ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags Flags {
                get {
                    // Among the three node types here, only this one sets DoNotRecurse and
                    // ExportedAtomically. It shares CanAutoSelectFromRange, SuggestEditingScope
                    // and both annotation flags with RegionNode.
                    return ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.DoNotRecurse | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.SuggestEditingScope | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.ExportedAtomically | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateNavigationAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
                }
            }
        }
        public partial class RegionNode : OutlineNodes.OutlineNode {
            public string Label {
                get {
                    return label;
                }
            }
            public RegionNode(int start, int end, string label) : base(start, end) {
                this.label = label;
            }
            public override ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName VisibleName {
                get {
                    // Unlike define and include nodes, the region name uses
                    // VisitableNameFlags.None.
                    return new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName("#region", this.Label, ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.None, null);
                }
            }
            public override ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags Flags {
                get {
                    // Region nodes add PassThroughSiblingWise and ChildrenMayHaveAnnotations, but
                    // they lack DoNotRecurse and ExportedAtomically, unlike define nodes.
                    return ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.SuggestEditingScope | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.PassThroughSiblingWise | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateNavigationAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations;
                }
            }
        }
        public partial class IncludeNode : OutlineNodes.OutlineNode {
            public string Path {
                get {
                    return this.path;
                }
            }
            public IncludeNode(int start, int end, string path) : base(start, end) {
                this.path = path;
            }
            public override ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName VisibleName {
                get {
                    return new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName("#include", this.Path, ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.NodeTypeAlwaysVisible, null);
                }
            }
            public override ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags Flags {
                get {
                    // Include nodes carry only CanAutoSelectFromRange, with no editing scope and
                    // no navigation or scope annotations.
                    return ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange;
                }
            }
        }
    }
}

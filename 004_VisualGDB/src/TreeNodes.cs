internal partial class TreeNodes {
    private abstract partial class TreeNode {
        public class EmptyTreeNode : TreeNodes.TreeNode {
            public override int Level {
                get {
                    return this.h;
                }
            }
            public EmptyTreeNode() {
                this.g = true;
            }
            /// <summary>
            /// TryMatch returns false without touching edges, FindMatch returns null and
            /// CollectChildren adds nothing, so this node never matches and has no children.
            /// </summary>
            public override bool TryMatch(Tokens.TokenNode token, System.Collections.Generic.List<TreeNodes.TreeEdge> edges) {
                return false;
            }
            public override Tokens.TokenNode FindMatch() {
                return null;
            }
            public override void CollectChildren(System.Collections.Generic.List<TreeNodes.TreeEdge> edges) {
            }
        }
    }
}

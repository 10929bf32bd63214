internal partial class SymbolMapping : NamedItemBase {
    public abstract partial class MappingBase {
        public partial class SymbolPair : SymbolMapping.MappingBase {
            /// <summary>
            /// The source argument is kept in sourceName and returned by Source, target is returned
            /// by Target, and entry is stored without being used by the members here.
            /// </summary>
            public SymbolPair(Symbols.SymbolEntry entry, string target, string source) {
                this.entry = entry;
                this.target = target;
                sourceName = source;
            }
            public override string ToString() {
                // For example, source "foo" and target "bar" give "foo => bar".
                return string.Concat(sourceName, " => ", this.target);
            }
            public override string Source {
                get {
                    return sourceName;
                }
            }
            public override string Target {
                get {
                    return this.target;
                }
            }
        }
    }
}

/*
 * Builds the list of global variables once, when it is constructed. Each root-level symbol goes to
 * the symbol parser, if there is one. If the parser is missing or finds nothing, a plain scalar
 * wrapper built from the symbol's address and size is used instead. Lookups by name then search
 * that fixed list.
 */
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// The global variables of a program as live watch variables: those the symbol parser knows
    /// (with the members of their types), the others by their symbol's address and size alone.
    /// </summary>
    public class VariableSource
    {
        public FdeIndex Symbols { get; }
        public IPinnedVariable[] TopLevelVariables { get; }

        public VariableSource(FdeIndex symbols, ILiveSymbolParser parser)
        {
            Symbols = symbols;
            // A null parser, or a null result for one symbol, falls back to SymbolVariable for
            // that symbol only.
            TopLevelVariables = symbols.RootLevelSymbols.Select(s => parser?.LookupVariable(s.Name) ?? new SymbolVariable(s)).ToArray();
        }

        /// <summary>
        /// Returns the first variable whose display name matches, or null. The parser lookup above
        /// uses the symbol's Name, which can differ from this name.
        /// </summary>
        public IPinnedVariable LookupVariable(string name) => TopLevelVariables.FirstOrDefault(v => v.UserFriendlyName == name);

        class SymbolVariable : IPinnedVariable
        {
            readonly FdeIndex.Symbol2 _Symbol;

            public SymbolVariable(FdeIndex.Symbol2 symbol)
            {
                _Symbol = symbol;
            }

            public string UserFriendlyName => _Symbol.UserFriendlyName;
            public ulong Address => _Symbol.Address;
            public int Size => (int)_Symbol.Size;
            public PinnedVariableType Type => PinnedVariableType.Scalar;

            /// <summary>
            /// A fallback variable never has members, so PinnedVariableNode.GetChildren returns
            /// null for it.
            /// </summary>
            public IPinnedVariable[] LookupChildren(ulong address) => new IPinnedVariable[0];

            public IPinnedVariable LookupSpecificChild(string name, ulong address = 0UL, bool throwIfNotFound = false)
            {
                // With throwIfNotFound set, any member name fails, because there are no members to
                // find.
                if (throwIfNotFound)
                    throw new System.Exception(UserFriendlyName + " has no member " + name);
                return null;
            }

            public override string ToString() => UserFriendlyName;
        }
    }
}

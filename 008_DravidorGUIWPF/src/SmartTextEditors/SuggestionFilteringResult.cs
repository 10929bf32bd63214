/*
 * Outcome of filtering: an action, an index and a solid-match flag.
 */
using System;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public struct SuggestionFilteringResult
    {
        public CompletionSessionAction Action;
        public int Index;
        public bool IsSolidMatch;
    }
}

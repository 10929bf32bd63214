/*
 * Adapts the advanced filter controller for callers that only need a notification. After the base
 * class reparses the filter text, the supplied callback runs, and the parsed filter becomes
 * publicly readable.
 */
using System;
using System.Runtime.CompilerServices;
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public class AdvancedFilterController : AdvancedFilterControllerBase
    {
        private readonly Action _FilterCallback;
        public AdvancedFilterController(Action filterCallback, IFilterSuggestionManager suggestions = null) : base(suggestions)
        {
            _FilterCallback = filterCallback;
        }

        protected override void ApplyFilter()
        {
            base.ApplyFilter();
            _FilterCallback?.Invoke();
        }

        public new IAdvancedFilter ParsedFilter => base.ParsedFilter;
    }
}

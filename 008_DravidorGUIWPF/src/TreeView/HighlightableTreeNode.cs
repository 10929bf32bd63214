/*
 * A tree node that tests its text against an advanced filter and lazily builds colored highlight
 * blocks from the last filter given to it; bound views learn of new highlights through
 * PropertyChanged.
 */
using MeldeTia.Text;
using MeldeTia.Trees;
using Dravidor.GUI.WPF.FilesAndLists;
using System;
using System.ComponentModel;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.TreeView
{
    public class HighlightableTreeNode : GridItem, INotifyPropertyChanged
    {
        ColoredTextBlockCollection _ColoredBlocks;
        bool _ColoredBlocksLoaded;
        AdvancedFilterControllerBase.IAdvancedFilter _LastKnownFilter;
        Type _HighlightEnum;
        int _HighlightType;

        public HighlightableTreeNode(string text) : base(text) { }
        public virtual ColoredTextBlockCollection ColoredBlocks
        {
            get
            {
                // Computed once on the first read after each SetLastKnownFilter. A null result,
                // including when no filter is set, is also cached until the next
                // SetLastKnownFilter.
                if (!_ColoredBlocksLoaded)
                {
                    _ColoredBlocksLoaded = true;
                    _ColoredBlocks = _LastKnownFilter?.TryComputeHighlights(Text, _HighlightEnum, _HighlightType, null);
                }
                return _ColoredBlocks;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns Build when a filter is given and the text fails it; returns Finish when there is
        /// no filter or the text matches.
        /// </summary>
        public virtual ProgressPhase ApplyNameFilter(AdvancedFilterControllerBase.IAdvancedFilter filter)
        {
            if (filter!=null && !filter.MatchesString(Text))
                return ProgressPhase.Build;
            return ProgressPhase.Finish;
        }

        internal void SetLastKnownFilter(AdvancedFilterControllerBase.IAdvancedFilter filter, Type highlightEnum, int highlightType)
        {
            // Resetting the loaded flag makes the next ColoredBlocks read recompute with the new
            // filter; the notification below prompts bound views to read it.
            _ColoredBlocksLoaded = false;
            _LastKnownFilter = filter;
            _HighlightEnum = highlightEnum;
            _HighlightType = highlightType;
            OnPropertyChanged(nameof(ColoredBlocks));
        }
    }
}

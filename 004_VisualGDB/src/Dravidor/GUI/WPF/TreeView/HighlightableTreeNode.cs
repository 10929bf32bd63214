/*
 * Shows a tree node's text with filter-driven visibility and lazily computed highlights.
 * SetLastKnownFilter stores the filter and highlight settings, clears the cache and raises a
 * change notice, so the next read of ColoredBlocks computes highlights once.
 */
using MeldeTia.Text;
using Dravidor.GUI.WPF.FilesAndLists;
using System;
using System.ComponentModel;


namespace Dravidor.GUI.WPF.TreeView
{
	public class HighlightableTreeNode : TextTreeNodeBase, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		ColoredTextBlockCollection _ColoredBlocks;
		/// <summary>
		/// Set before computing, so a null result is also cached rather than recomputed on every
		/// read.
		/// </summary>
		bool _ColoredBlocksLoaded;

		public virtual ColoredTextBlockCollection ColoredBlocks
		{
			get
			{
				if (!_ColoredBlocksLoaded)
				{
					_ColoredBlocksLoaded = true;
					// With no stored filter, the result is null.
					_ColoredBlocks = _LastKnownFilter?.TryComputeHighlights(Text, _HighlightEnum, _HighlightType, null);
				}
				return _ColoredBlocks;
			}
		}

		protected virtual void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		public virtual FilterResult ApplyNameFilter(AdvancedFilterControllerBase.IAdvancedFilter f)
		{
			// A null filter leaves every node visible.
			if ((f != null) && !f.MatchesString(Text))
				return FilterResult.Hidden;
			else
				return FilterResult.Visible;
		}

		AdvancedFilterControllerBase.IAdvancedFilter _LastKnownFilter;

		internal void SetLastKnownFilter(AdvancedFilterControllerBase.IAdvancedFilter filter, Type highlightEnum, int highlightType)
		{
			// The flag is cleared before the notice, so a bound reader recomputes with the new
			// settings.
			_ColoredBlocksLoaded = false;
			_LastKnownFilter = filter;
			_HighlightEnum = highlightEnum;
			_HighlightType = highlightType;
			OnPropertyChanged(nameof(ColoredBlocks));
		}

		Type _HighlightEnum;
		int _HighlightType;

		public HighlightableTreeNode(string text) : base(text)
		{
		}
	}
}

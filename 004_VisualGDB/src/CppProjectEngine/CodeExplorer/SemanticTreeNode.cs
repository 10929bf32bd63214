using Dravidor.GUI.WPF.TreeView;
using MeldeTia.Text;

namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// A node of the Code Explorer trees (symbols, include files, references, group headers):
	/// the label and its filter highlighting, the symbol icon, whether it can be (and is) a
	/// favorite, the secondary text shown after the label and the frame and highlight marks.
	/// </summary>
	public class SemanticTreeNode : HighlightableTreeNode
	{
		ColoredTextBlockCollection _NameBlocks;
		bool _IsFavorite;
		bool _IsBold;
		bool _ShowFrame;
		string _SecondaryText;
		SemanticTreeNodeHighlight _Highlight;

		public SemanticTreeNode(string text, GlobalSymbolIcon icon, bool canFavorite) : base(text)
		{
			Icon = icon;
			CanFavorite = canFavorite;
		}

		public GlobalSymbolIcon Icon { get; }

		/// <summary>
		/// Symbol nodes can be marked as favorites; group, file and reference nodes cannot.
		/// </summary>
		public bool CanFavorite { get; }

		/// <summary>
		/// Symbol nodes keep this in the symbol database and override it.
		/// </summary>
		public virtual bool IsFavorite
		{
			get => _IsFavorite;
			set { _IsFavorite = value; OnPropertyChanged(nameof(IsFavorite)); }
		}

		public bool IsBold
		{
			get => _IsBold;
			set { _IsBold = value; OnPropertyChanged(nameof(IsBold)); }
		}

		public string SecondaryText
		{
			get => _SecondaryText;
			set { _SecondaryText = value; OnPropertyChanged(nameof(SecondaryText)); }
		}

		public bool ShowFrame
		{
			get => _ShowFrame;
			set { _ShowFrame = value; OnPropertyChanged(nameof(ShowFrame)); }
		}

		public SemanticTreeNodeHighlight Highlight
		{
			get => _Highlight;
			set { _Highlight = value; OnPropertyChanged(nameof(Highlight)); }
		}

		/// <summary>
		/// The blocks given with the last UpdateName; before that, the highlighting of the last
		/// filter applied to the tree.
		/// </summary>
		public override ColoredTextBlockCollection ColoredBlocks => _NameBlocks ?? base.ColoredBlocks;

		/// <summary>
		/// A new label (the name format or the filter changed) with its highlighted blocks.
		/// </summary>
		public void UpdateName(string text, ColoredTextBlockCollection blocks)
		{
			Text = text;
			_NameBlocks = blocks;
			OnPropertyChanged(nameof(Text));
			OnPropertyChanged(nameof(ColoredBlocks));
		}

		/// <summary>
		/// Writes the node to the text that the copy command puts on the clipboard: its label.
		/// </summary>
		protected virtual void DoCopy(IndentedTextBuilder clipboard, object sender)
		{
			clipboard.WriteLine(Text);
		}

		/// <summary>
		/// The node's children (the Code Explorer details views name them so).
		/// </summary>
		public System.Collections.ObjectModel.Collection<GridItem> ChildItems => Children;

		/// <summary>
		/// Set for a symbol node whose definition is known (a details view's symbol nodes).
		/// </summary>
		public bool HasExplicitDefinition { get; set; }

		/// <summary>
		/// Runs once, with the node, the first time a load-on-demand node is expanded: it adds the children.
		/// </summary>
		public System.Windows.Input.ICommand LoadCommand { get; set; }

		bool _LoadOnDemand;

		/// <summary>
		/// A load-on-demand node starts collapsed and gets its children from LoadCommand when it is first
		/// expanded; a node that is fully populated is not.
		/// </summary>
		public void SetLoadOnDemand(bool loadOnDemand)
		{
			_LoadOnDemand = loadOnDemand;
			if (loadOnDemand)
				SetCollapsed(true);
		}

		protected override void OnCollapsedOrExpanded(bool isCollapsed)
		{
			base.OnCollapsedOrExpanded(isCollapsed);
			if (!isCollapsed && _LoadOnDemand)
			{
				_LoadOnDemand = false;
				LoadCommand?.Execute(this);
			}
		}
	}
}

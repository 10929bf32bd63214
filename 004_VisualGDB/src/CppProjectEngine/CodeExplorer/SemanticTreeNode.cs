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
		/// Adds the node's children when the node is next expanded; it runs once and is then cleared, so a
		/// node whose LoadCommand is set still has children to load.
		/// </summary>
		public System.Windows.Input.ICommand LoadCommand { get; set; }

		/// <summary>
		/// A node whose children come on demand starts collapsed (LoadCommand adds them when it is
		/// expanded); a node that is fully populated is shown expanded.
		/// </summary>
		public void SetLoadOnDemand(bool loadOnDemand)
		{
			SetCollapsed(loadOnDemand);
		}

		protected override void OnCollapsedOrExpanded(bool isCollapsed)
		{
			base.OnCollapsedOrExpanded(isCollapsed);
			var load = LoadCommand;
			if (!isCollapsed && load != null)
			{
				LoadCommand = null;
				load.Execute(this);
			}
		}

		/// <summary>
		/// The relations of a details node to the symbol it was found for (null when it has none).
		/// </summary>
		public CodeExplorerRelationType[] Relations { get; set; }

		/// <summary>
		/// All the node's relations in one value.
		/// </summary>
		public CodeExplorerRelationType RelationMask
		{
			get
			{
				var mask = CodeExplorerRelationType.None;
				foreach (var r in Relations ?? new CodeExplorerRelationType[0])
					mask |= r;
				return mask;
			}
		}
	}
}

using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;
using ObroVex.GUI.Models.Augmentations;

namespace ObroVex.GUI.Augmentations
{
	/// <summary>
	/// The editing page of the AI techniques (the snippet dialog and editor tab of AugmentationEditorHost):
	/// the tree of groups and techniques on the left, and the fields of the selected one on the right.
	/// </summary>
	internal partial class AITechniqueEditingPage : UserControl
	{
		readonly AITechniquesTree _Model;

		public AITechniqueEditingPage(AITechniquesTree model)
		{
			InitializeComponent();
			_Model = model;
			// Without a workspace, snippets can only be stored globally.
			ScopeBox.ItemsSource = model.HasWorkspace ? new[] { EditableSnippetScope.Global, EditableSnippetScope.Workspace } : new[] { EditableSnippetScope.Global };
			NodeTree.ItemsSource = model.Tree.Nodes;
		}

		/// <summary>
		/// The model's selection decides where a new node goes; groups have no fields to edit.
		/// </summary>
		void NodeTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			_Model.Tree.SelectedNode = e.NewValue as SnippetTree.TreeNode;
			var node = e.NewValue as IEditableTechniqueNode;
			NodeEditor.DataContext = node;
			NodeEditor.IsEnabled = node != null;
		}

		void AddGroup_Click(object sender, RoutedEventArgs e) => AddNode(SnippetTree.ItemKind.Group);

		void AddItem_Click(object sender, RoutedEventArgs e) => AddNode(SnippetTree.ItemKind.Leaf);

		/// <summary>
		/// The tree's lists do not report changes to the view, so it is rebound after the node is
		/// added.
		/// </summary>
		void AddNode(SnippetTree.ItemKind kind)
		{
			try
			{
				_Model.AddNode(kind);
				NodeTree.ItemsSource = null;
				NodeTree.ItemsSource = _Model.Tree.Nodes;
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}
	}
}

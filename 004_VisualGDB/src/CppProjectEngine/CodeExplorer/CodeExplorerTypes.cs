using CppEngine;
using MeldeTia.Text;
using Dravidor.GUI.Portable.Filters;
using Dravidor.GUI.WPF.Controls.Specialized;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppProjectEngine.CodeExplorer
{
	public enum GoToType
	{
		Definition,
		Declaration,
		DoubleClick,
		SelectionUpdated,
	}

	/// <summary>
	/// Each relation is one bit; combinations such as Read | Write equal 3.
	/// </summary>
	[Flags]
	public enum CodeExplorerRelationType
	{
		None = 0,
		Read = (1 << 0),
		Write = (1 << 1),
		Instance = (1 << 2),
		Pointer = (1 << 3),
		SmartPointer = (1 << 4),
		HeapAlloc = (1 << 5),
		HeapFree = (1 << 6),
		StackInstance = (1 << 7),
	}

	public enum CodeExplorerState
	{
		Visible,
		Hidden,
		// The names the views and the language service copies use for the same two states: the
		// globals view refreshes while Ready, the outline view updates while Active; 016's
		// language service passes Unknown where 021's older copy passes Hidden.
		Ready = Visible,
		Active = Visible,
		Unknown = Hidden,
	}

	public enum CodeExplorerViewIcon
	{
		File,
		List,
		Tree,
	}

	/// <summary>
	/// Bit flags; None is 0 so a default value carries no flags.
	/// </summary>
	[Flags]
	public enum GlobalSymbolFlags
	{
		None = 0,
		IsFavorite = (1 << 0),
	}

	/// <summary>
	/// Members are numbered in declaration order; append new icons at the end to keep existing
	/// values.
	/// </summary>
	public enum GlobalSymbolIcon
	{
		None,
		Template,
		Field,
		LocalVariable,
		FunctionArgument,
		Method,
		Type,
		Typedef,
		Constant,
		Namespace,
		ClassUp,
		ClassDown,
		CallIn,
		CallOut,
		MethodUp,
		MethodDown,
		FieldLeft,
		FieldRight,
		PointerUp,
		PointerDown,
		Include,
		PreprocessorMacro,
		CodeBlock,
		Comment,
		Brace,
		Region,
		Hash,
		List,
		File,
		Module,
		TextFile,
		Reference,
		ReferenceLeft,
		ReferenceRight,
		NewClass,
		NewField,
		ClassAlt,
		Beam,
		Folder,
		ConditionalBlock,
		ConditionalBranch,
		ConditionalPreprocessorBlock,
	}

	/// <summary>
	/// Leaf means the node has no children and cannot be expanded or collapsed.
	/// </summary>
	public enum HierarchicalNodeStatus
	{
		Leaf,
		Expanded,
		Collapsed,
	}

	/// <summary>
	/// Represents a single symbol in any of the code explorer sections (i.e. an item in its tree/list/file view).
	/// </summary>
	public interface ICodeExplorerDetailsNode
	{
		bool IsFavorite { get; set; }
		bool CanFavorite { get; }

		bool IsBold { get; }
		/// <summary>
		/// One entry per relation; each entry may itself combine several flag bits.
		/// </summary>
		CodeExplorerRelationType[] Relations { get; }
		ColoredTextBlockCollection ColoredBlocks { get; }
		string ExtraTag { get; }

		GlobalSymbolIcon Icon { get; }
	}

	public interface ICodeExplorerFilterCollection
	{
		ICategoryBasedFilter[] Filters { get; }
		string Summary { get; }
		ICommand[] GlobalCommands { get; }
	}

	public interface ICodeExplorerFilterController : Dravidor.GUI.WPF.SmartTextEditors.IFilterController, INotifyPropertyChanged
	{
		ICodeExplorerFilterCollection DropDownCategories { get; }
	}

	/// <summary>
	/// Represents an item in the Code Explorer backlog (history).
	/// </summary>
	public interface ICodeExplorerQuoteItem : INavigableItem
	{
		ColoredTextBlockCollection ColoredBlocks { get; }
	}

	public interface ICodeExplorerToolControl
	{
		ICodeExplorerController Controller { get; }
	}

	public interface ICodeExplorerView : INotifyPropertyChanged
	{
		bool IsEnabled { get; }
		CodeExplorerStatusMessage Status { get; }
		ICodeExplorerFilterController Filter { get; }
		bool ShowFavoritesOnly { get; set; }
		void PreviewMouseDown();
		/// <summary>
		/// Fully qualified name of the selected symbol; setting it changes the selection.
		/// </summary>
		string SelectionFQN { get; set; }
		IRefactorScriptRunner RefactorScriptRunner { get; }
		ICodeExplorerViewPreset[] Presets { get; }
		ICodeExplorerViewPreset SelectedPreset { get; set; }
		void ConfigurePresets();
		/// <summary>
		/// The view's details pane, null while the view shows none.
		/// </summary>
		ICodeExplorerDetailsView Details { get; }
	}

	public interface ICodeExplorerViewMode
	{
		ICodeExplorerView View { get; }
		CodeExplorerViewIcon Icon { get; }
	}

	public interface ICodeExplorerViewPreset
	{
		string Name { get; }
		GlobalSymbolIcon Icon { get; }
	}

	public interface ICommentRule
	{
		string Name { get; }
		bool IsEnabled { get; set; }
	}

	public interface IDynamicTooltip
	{
		string Text { get; }
	}
}

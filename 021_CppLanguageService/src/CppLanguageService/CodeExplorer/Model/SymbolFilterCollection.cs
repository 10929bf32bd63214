/*
 * Turns the relations of ProjectItem.All into on/off filters for a drop-down, one filter per
 * relation, whose state lives in the persistence manager under the relation's name rather than in
 * the filter. Reading a filter asks the manager each time, so SelectedItems, IsSelected and
 * Summary reflect the stored state. Setting a filter stores it, raises the filter's property
 * change and then the collection's Changed event.
 */
using System;
using System.Linq;
using System.Windows.Input;
using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.WPF.Controls.Specialized;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The details panes' drop-down of relations (ProjectItem.All): one on/off filter per relation, kept
	/// by name in the given persistence manager; SelectedItems lists the relations that are on.
	/// </summary>
	public class SymbolFilterCollection : ICodeExplorerFilterCollection
	{
		readonly IFilterPersistenceManager _Persistence;
		readonly ReferenceFilter[] _Filters;

		public event EventHandler Changed;

		public SymbolFilterCollection(IFilterPersistenceManager persistence)
		{
			_Persistence = persistence;
			_Filters = ProjectItem.All.Select(k => new ReferenceFilter(this, k)).ToArray();
		}

		public ICategoryBasedFilter[] Filters => _Filters;

		/// <summary>
		/// With both relations of ProjectItem.All on, this reads "2/2 relations".
		/// </summary>
		public string Summary => $"{_Filters.Count(f => f.IsEnabled != false)}/{_Filters.Length} relations";

		public ICommand[] GlobalCommands => null;

		public ProjectItem[] SelectedItems => _Filters.Where(f => f.IsEnabled != false).Select(f => f.Kind).ToArray();

		public bool IsSelected(ProjectItem relation) => _Filters.Any(f => f.Kind == relation && f.IsEnabled != false);

		class ReferenceFilter : ObservableBase, ICategoryBasedFilter
		{
			readonly SymbolFilterCollection _Owner;
			public readonly ProjectItem Kind;

			public ReferenceFilter(SymbolFilterCollection owner, ProjectItem kind)
			{
				_Owner = owner;
				Kind = kind;
			}

			public string Name => Kind.Name;

			public bool? IsEnabled
			{
				// With no persistence manager, the filter reads as on.
				get => _Owner._Persistence?.IsFilterEnabled(Name) ?? true;
				// A null value, as a three-state check box can give, turns the filter off.
				set => SetEnabled(value == true, true);
			}

			public object Icon => IconProvider.GetItemIcon(Kind);

			public int Indent => 0;

			public void SetEnabled(bool value, bool isExplicit = false)
			{
				_Owner._Persistence?.SetFilterEnabled(Name, value);
				OnPropertyChanged(nameof(IsEnabled));
				_Owner.Changed?.Invoke(_Owner, EventArgs.Empty);
			}
		}
	}
}

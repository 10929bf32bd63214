using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.WPF.Controls.Specialized;

namespace CppLanguageService
{
	/// <summary>
	/// The Code Explorer's drop-down of symbol kinds: one on/off filter per kind, kept by name in the
	/// given persistence manager (the solution-wide GlobalFilters of the global symbol list, or the
	/// LocalFilterSet of the outline views). While every kind is on, nothing is filtered (IsEmpty, and
	/// SelectedKinds is null); otherwise SelectedKinds lists the kinds that stay visible.
	/// </summary>
	public class KindFilterCollection : ICodeExplorerFilterCollection
	{
		readonly IFilterPersistenceManager _Persistence;
		readonly KindFilter[] _Filters;

		/// <summary>
		/// True for the filters of one file's views (outline and its details), false for the global symbol list.
		/// </summary>
		public readonly bool IsLocal;

		public event EventHandler Changed;
		public event EventHandler OptionsChanged;

		public KindFilterCollection(IFilterPersistenceManager persistence, bool isLocal)
		{
			_Persistence = persistence;
			IsLocal = isLocal;
			_Filters = Enum.GetValues(typeof(TokenKind)).Cast<TokenKind>().Distinct().Select(k => new KindFilter(this, k)).ToArray();
		}

		public ICategoryBasedFilter[] Filters => _Filters;

		public string Summary => $"{_Filters.Count(f => f.IsEnabled != false)}/{_Filters.Length} kinds";

		public ICommand[] GlobalCommands => null;

		/// <summary>
		/// The kinds whose filter is on.
		/// </summary>
		public TokenKind[] EnabledKinds => _Filters.Where(f => f.IsEnabled != false).Select(f => f.Kind).ToArray();

		public bool IsEmpty() => _Filters.All(f => f.IsEnabled != false);

		public TokenKind[] SelectedKinds => IsEmpty() ? null : EnabledKinds;

		void OnFilterChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
			OptionsChanged?.Invoke(this, EventArgs.Empty);
		}

		class KindFilter : ObservableBase, ICategoryBasedFilter
		{
			readonly KindFilterCollection _Owner;
			public readonly TokenKind Kind;

			public KindFilter(KindFilterCollection owner, TokenKind kind)
			{
				_Owner = owner;
				Kind = kind;
			}

			public string Name => Kind.ToString();

			public bool? IsEnabled
			{
				get => _Owner._Persistence?.IsFilterEnabled(Name) ?? true;
				set => SetEnabled(value == true, true);
			}

			public object Icon => IconProvider.GetIcon(Kind);

			public int Indent => 0;

			public void SetEnabled(bool value, bool isExplicit = false)
			{
				_Owner._Persistence?.SetFilterEnabled(Name, value);
				OnPropertyChanged(nameof(IsEnabled));
				_Owner.OnFilterChanged();
			}
		}
	}
}

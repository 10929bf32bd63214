using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Represents lookup dialog for symbols in global scope
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true, ApplyToMembers = true)]
	public interface IGlobalSymbolLookup : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// Gets exception (if any)
		/// </summary>
		Exception Exception { get; }

		/// <summary>
		/// User-specified filter
		/// </summary>
		string Filter { get; set; }

		/// <summary>
		/// Allows user to apply filter
		/// </summary>
		bool IsReady { get; }

		/// <summary>
		/// Items filtered by user-specified filter
		/// </summary>
		IGlobalSymbolItem[] FilteredItems { get; }

		/// <summary>
		/// Item, currently selected by user (even if it's not within currently visible 'FilteredItems')
		/// </summary>
		IGlobalSymbolItem SelectedItem { get; set; }

		/// <summary>
		/// Request scroll up event
		/// </summary>
		event EventHandler RequestScrollUp;

		/// <summary>
		/// Number of items formatted as string ("38252+ symbols" for example)
		/// </summary>
		string FoundSymbolsLabel { get; }

		/// <summary>
		/// List of all symbol types from which you can choose to narrow the search area
		/// </summary>
		IGlobalSymbolTypeFilter[] Filters { get; }

		/// <summary>
		/// List of currently selected filters ("any", "types", "methods")
		/// </summary>
		string FilterSummary { get; }
	}
}

using System;
using System.IO;

/// <summary>
/// Tips that the GDB session window shows while a debug session runs (its DebugTip line). The
/// memory explorer host keeps one for the active session; a Linux session feeds it through a
/// SymbolLoader the time GDB spends loading the symbols of the program's shared libraries.
/// </summary>
internal class DebugTipNotifier
{
	/// <summary>
	/// The tip of the moment; null when none is shown.
	/// </summary>
	public event Action<string> StatusMessageChanged;

	void SetStatusMessage(string text)
	{
		StatusMessageChanged?.Invoke(text);
	}

	/// <summary>
	/// A loader for one session of the project (its settings file). Where symbols are already
	/// loaded only for the libraries that the project selects (symbolsFiltered), no tip is given.
	/// </summary>
	public SymbolLoader CreateSymbolLoader(string projectFile, bool symbolsFiltered)
	{
		return new SymbolLoader(this, projectFile, symbolsFiltered);
	}

	/// <summary>
	/// Counts the shared libraries that GDB loads and the time its slow steps take; once they
	/// exceed SlowLoadingTime, the tip says that symbols can be loaded for selected libraries only.
	/// </summary>
	public class SymbolLoader
	{
		/// <summary>
		/// How long GDB may spend on shared libraries before the tip is shown.
		/// </summary>
		public static readonly TimeSpan SlowLoadingTime = TimeSpan.FromSeconds(5);

		readonly DebugTipNotifier _Owner;
		readonly string _ProjectFile;
		readonly bool _SymbolsFiltered;
		int _LibraryCount;
		TimeSpan _TimeSpent;
		bool _TipShown;

		public SymbolLoader(DebugTipNotifier owner, string projectFile, bool symbolsFiltered)
		{
			_Owner = owner;
			_ProjectFile = projectFile;
			_SymbolsFiltered = symbolsFiltered;
		}

		public void OnLibraryLoaded(object sender, GdbSession2.ChangeArgs e)
		{
			if (e.IsLoaded)
				_LibraryCount++;
		}

		public void OnThreadElapsed(object sender, ThreadElapsedArgs e)
		{
			_TimeSpent += e.Elapsed;
			if (_SymbolsFiltered || _TipShown || _LibraryCount == 0 || _TimeSpent < SlowLoadingTime)
				return;

			_TipShown = true;
			_Owner.SetStatusMessage(string.Format("GDB spent {0:0} seconds loading the symbols of {1} shared libraries. You can load symbols only for the libraries you need on the Debug Symbols page of {2}.", _TimeSpent.TotalSeconds, _LibraryCount, Path.GetFileName(_ProjectFile)));
		}

		/// <summary>
		/// The session has ended: its tip is taken down.
		/// </summary>
		public void Release()
		{
			if (_TipShown)
				_Owner.SetStatusMessage(null);
			_TipShown = false;
		}
	}
}

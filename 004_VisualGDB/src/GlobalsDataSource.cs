/*
 * Lists a module's global variables as traceable items. GetDataItems opens the module's symbols,
 * records their timestamp, filters the symbol index through IsVisible and turns each symbol into
 * an expression item. Symbols that cannot be mapped are dropped, and symbols that fail become
 * error items. HasChanged compares a fresh timestamp with the recorded one, so it only reflects a
 * change after GetDataItems has run at least once.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public class GlobalsDataSource : TraceableDataSource
{
	private readonly IModule _Module;
	public readonly bool IncludeDetails;
	/// <summary>
	/// Set by GetDataItems and read by HasChanged; until the first load it holds the default
	/// DateTime.
	/// </summary>
	private DateTime _LastTimestamp;
	private readonly string _UniqueID;
	private readonly NameDemangler _Demangler = NameDemangler.Create();

	public GlobalsDataSource(IModule module, ISettingsSource settings, TracingOptions options, bool showModuleName = true, bool includeDetails = false)
		: base("Globals" + (showModuleName ? " (" + module.Name + ")" : ""), TraceFlags.Globals | TraceFlags.Expandable | TraceFlags.Refreshable | TraceFlags.Traceable, settings, options)
	{
		_Module = module;
		IncludeDetails = includeDetails;
		_UniqueID = "builtin.globals." + module.Name;
	}

	public override string UniqueID
	{
		get { return _UniqueID; }
	}

	protected override ITraceableDataItem[] GetDataItems()
	{
		using (ITraceableDataItem2 symbols = _Module.OpenSymbols(ExportOptions.None))
		{
			_LastTimestamp = symbols.Timestamp;
			return symbols.Index.Symbols.Where(IsVisible).Select(CreateDataItem).WhereNotNullArray();
		}
	}

	protected override bool HasChanged()
	{
		using (ITraceableDataItem2 symbols = _Module.OpenSymbols(ExportOptions.None))
		{
			return symbols.Timestamp != _LastTimestamp;
		}
	}

	private bool IsVisible(FdeIndex.SymbolEntry symbol)
	{
		if (symbol.IsSpecial)
			return false;
		// With SkipSpecialSymbols set, "_start" is hidden, while a mangled name such as
		// "_ZN3foo3barE" is kept because of its "_Z" prefix.
		if (Options.SkipSpecialSymbols && symbol.Name.StartsWith("_") && !symbol.Name.StartsWith("_Z"))
			return false;
		return true;
	}

	private ITraceableDataItem CreateDataItem(FdeIndex.SymbolEntry symbol)
	{
		try
		{
			SourceLocation3 location = symbol.Location;
			Definition definition = location.Definition;
			if (definition == null)
				return null;

			// Zero and the all-ones address are treated as unplaced symbols and produce no item;
			// GetDataItems filters out the null.
			if (symbol.Address == 0 || symbol.Address == ulong.MaxValue)
				return null;

			using (ITraceableDataItem2 symbols = _Module.OpenSymbols(ExportOptions.None))
			{
				string name = symbol.Name ?? "";
				if (name.StartsWith("_Z"))
					name = _Demangler?.Demangle(name) ?? name;

				var item = new TraceableExpressionItem(name,
					definition,
					Settings,
					new TraceableExpressionItem.DispositionProvider.Callback(node => GetDisposition(symbol)),
					Options,
					TraceFlags.GlobalVariable,
					symbols.Index.SourceFiles.Table,
					SourceLineConverter.FromLocation(symbol.DeclarationLocation));
				return item.Item;
			}
		}
		catch (Exception ex)
		{
			// One bad symbol yields an error item instead of aborting the whole list.
			return CreateErrorItem(symbol.Name, ex);
		}
	}

	private TraceOperand GetDisposition(FdeIndex.SymbolEntry symbol)
	{
		// Modules flagged as using a string table are located through a table entry; all others
		// use the symbol address as a constant.
		if ((_Module.Flags & ModuleFlags.UsesStringTable) != 0)
			return new TraceOperand.StringTableOperand(TraceableFunctionGroup.GetStringTableEntry(_Module, symbol.Address));
		return new TraceOperand.ConstantOperand(symbol.Address, IncludeDetails);
	}
}

/*
 * Presents a user-defined list of entries as a removable data source with source info. Each
 * ItemEntry takes one of two forms: a source-file entry becomes a text item, and a typed entry
 * becomes an expression item located by its stored disposition. GetDataItems maps the entries in
 * their list order and drops any nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public class TraceableItemList : TraceableDataSource
{
	private IList<ItemEntry> _Entries;
	private SourceFileTable _SourceFiles;

	public int ItemCount
	{
		// The count includes entries that GetDataItems may later drop.
		get { return _Entries.Count; }
	}

	public TraceableItemList(IList<ItemEntry> entries, string name, ISettingsSource settings, TracingOptions options, SourceFileTable sourceFiles)
		: base(name, TraceFlags.UserList | TraceFlags.Expandable | TraceFlags.Removable | TraceFlags.Traceable | TraceFlags.HasSourceInfo, settings, options)
	{
		_Entries = entries;
		_SourceFiles = sourceFiles;
	}

	protected override ITraceableDataItem[] GetDataItems()
	{
		return _Entries.Select(CreateDataItem).WhereNotNullArray();
	}

	private ITraceableDataItem CreateDataItem(ItemEntry entry)
	{
		try
		{
			if (entry.SourceFile != null)
				return CreateTextItem(entry.Name, entry.SourceFile);

			// An entry that has neither a source file nor type information produces no item.
			if (entry.TypeInfo == null)
				return null;

			var item = new TraceableExpressionItem(entry.Name,
				entry.TypeInfo,
				Settings,
				new TraceableExpressionItem.DispositionProvider.Callback(node => entry.Disposition),
				Options,
				Options.ExpandLocalsByDefault ? TraceFlags.ExpandedByDefault : default(TraceFlags),
				_SourceFiles,
				entry.Origin);
			return item.Item;
		}
		catch (Exception ex)
		{
			// A failing entry becomes an error item under its own name, and the other entries are
			// still listed.
			return CreateErrorItem(entry.Name, ex);
		}
	}

	/// <summary>
	/// Each constructor sets the fields of one form and leaves the other form's fields null;
	/// ToString and CreateDataItem tell the forms apart by whether SourceFile is null.
	/// </summary>
	public struct ItemEntry
	{
		public readonly string Name;
		public readonly string SourceFile;
		public readonly string Label;
		public readonly Definition TypeInfo;
		/// <summary>
		/// Disposition and Origin stay writable, unlike the identifying fields.
		/// </summary>
		public TraceOperand Disposition;
		public SourceLine Origin;

		public ItemEntry(string name, Definition typeInfo, TraceOperand disposition, SourceLine origin = default(SourceLine))
		{
			Name = name;
			Disposition = disposition;
			TypeInfo = typeInfo;
			Label = null;
			SourceFile = null;
			Origin = origin;
		}

		public ItemEntry(string name, string sourceFile, string label = null, SourceLine origin = default(SourceLine))
		{
			Name = name;
			SourceFile = sourceFile;
			Label = label;
			TypeInfo = null;
			Disposition = null;
			Origin = origin;
		}

		public override string ToString()
		{
			if (SourceFile == null)
				return string.Format("{0} {1} ({2})", TypeInfo, Name, Disposition);
			return string.Format("{0} {1} [{2}]", TypeInfo, Name, SourceFile);
		}
	}
}

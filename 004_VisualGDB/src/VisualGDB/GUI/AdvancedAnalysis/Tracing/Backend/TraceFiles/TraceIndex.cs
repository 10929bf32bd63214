/*
 * Data types for trace indexes. An indexed field records a field reference together with its item
 * size, indexing progress and data block position. A TraceIndex refers to such fields by position,
 * and collections of indexes make up the saved data views, which can be deep-cloned.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Xml.Serialization;
using ZalmeZa.Debugging.Tracing;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public struct IndexedTraceField
	{
		public TraceFieldReference Field;
		public int ItemSize;
		public int LastIndexedEventPlus1;
		public long OffsetInDataBlockPlus1;
		public long DataSize;

		public IndexedTraceField(TraceFieldReference field)
		{
			this.Field = field;
			OffsetInDataBlockPlus1 = 0;
			DataSize = 0;
			ItemSize = 0;
			LastIndexedEventPlus1 = 0;
		}

		public override string ToString()
		{
			return Field.ToString();
		}
	}

	public struct IndexedTraceFieldReference
	{
		public int Index;
		public bool IsEnabled;

		public IndexedTraceFieldReference(int index)
		{
			this.Index = index;
			// New references start enabled.
			this.IsEnabled = true;
		}
	}

	public class TraceIndex
	{
		public IndexedTraceFieldReference[] Fields;
		public string Name;
		public uint Color;
		public bool IsTimeIndex;
		public bool IsEnabled = true;
		public TraceIndexViewMode Display;

		public TraceIndex ShallowClone()
		{
			return (TraceIndex)MemberwiseClone();
		}

		/// <summary>
		/// The Fields array is copied, and its elements are structs, so renumbering a clone's
		/// fields leaves the original unchanged.
		/// </summary>
		public TraceIndex DeepClone()
		{
			var ret = ShallowClone();
			ret.Fields = Fields?.ArraySelect(f => f);
			return ret;
		}
	}

	public class TraceIndexCollection
	{
		public TraceIndex[] TraceIndexes;

		/// <summary>
		/// Each index is cloned with DeepClone; MemberwiseClone keeps the derived runtime type,
		/// such as TraceDataView.
		/// </summary>
		public TraceIndexCollection DeepClone()
		{
			var ret = (TraceIndexCollection)MemberwiseClone();
			ret.TraceIndexes = TraceIndexes?.ArraySelect(i => i.DeepClone());
			return ret;
		}
	}

	public class TraceDataView : TraceIndexCollection
	{
		public TraceDataViewKind ViewKind;
		public string Name;
		public int UniqueID;
	}

	public class TraceEventDescription
	{
		public int EventIndex;
		public string Description;
		public bool IsFavorite;
	}
}

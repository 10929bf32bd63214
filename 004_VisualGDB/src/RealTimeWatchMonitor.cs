/*
 * Routes real-time watch records from a debug session to per-watch buffers. CreateProvider builds
 * a DataProvider for a target address and registers it under that address in a dictionary shared
 * with every provider, replacing any earlier provider there. Dispatch later looks up the provider
 * by the record's nonce and hands the record over. Each provider owns one buffer chosen by its
 * watch type, and it controls the watch on the target by writing a single byte at its address.
 * Disposing a provider removes it from the dictionary only if it is still the registered one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

class RealTimeWatchMonitor
{
	/// <summary>
	/// Shared by the monitor and every provider it creates; each access locks the dictionary
	/// itself.
	/// </summary>
	Dictionary<UInt32, DataProvider> mProvidersByAddress = new Dictionary<uint, DataProvider>();

	public RealTimeWatchMonitor() {}

	public IRealtimeDataProvider CreateProvider(GdbSession2 session, string expression, UInt32 address, WatchType type)
	{
		var ret = new DataProvider(expression, type, session, address, this);

		lock (mProvidersByAddress)
		{
			// Indexer assignment rather than Add: a second watch at the same address replaces the
			// first, and the older provider's Dispose then leaves both the entry and the target
			// byte alone.
			mProvidersByAddress[address] = ret;
		}

		return ret;
	}

	public WatchType ParseWatchType(string type)
	{
		// The bare type name and the form with a "struct " prefix map to the same kind; any other
		// name gives Unknown.
		switch(type)
		{
			case "RunTimeWatch":
			case "struct RunTimeWatch":
				return WatchType.ExecutionTime;
			case "ScalarRealTimeWatch":
			case "struct ScalarRealTimeWatch":
				return WatchType.ScalarGraph;
			case "EventStreamWatch":
			case "struct EventStreamWatch":
				return WatchType.EventStream;
			default:
				return WatchType.Unknown;
		}
	}

	public void Dispatch(ConstantFormatter.ConstantKind.ObjectIdRecord obj)
	{
		DataProvider dataSource;
		lock (mProvidersByAddress)
		{
			// The record's nonce is the key that CreateProvider stored as the address, and records
			// for unregistered addresses are dropped. HandleRecord runs after the lock is
			// released.
			if (!mProvidersByAddress.TryGetValue(obj.nonce, out dataSource))
				return;
		}

		dataSource.HandleRecord(obj);
	}

	public enum WatchType {Unknown, ExecutionTime, ScalarGraph, EventStream}
	class DataProvider : IRealtimeDataProvider, INotifyPropertyChanged, IDisposable
	{
		private WatchType _Type;
		private GdbSession2 _GDBSession;
		private UInt32 _Address;

		private bool _Paused;

		private readonly ExpressionDataProviderBase _OccupancyData;
		private readonly ChartDataSource _ScalarData;
		private readonly EventBuffer _EventData;

		private RealTimeWatchMonitor _Monitor;

		private ConstantFormatter.ConstantKind.ObjectEventRecord _LastResourceTakenRecord;

		public string OriginalExpression { get; private set; }

		public DataProvider(string expression, WatchType type, GdbSession2 session, UInt32 address, RealTimeWatchMonitor monitor)
		{
			OriginalExpression = expression;
			this._Type = type;
			this._GDBSession = session;
			this._Address = address;
			this._Monitor = monitor;

			// Exactly one of the three buffers is created, matching the type; for Unknown none is,
			// so SelectedDataSource returns null.
			switch(type)
			{
				case WatchType.EventStream:
					_EventData = new EventBuffer("This watch has not reported any events");
					break;
				case WatchType.ExecutionTime:
					_OccupancyData = new ExpressionDataProviderBase(expression) {DefaultMessage = "This watch has not reported any run time"};
					break;
				case WatchType.ScalarGraph:
					_ScalarData = new ChartDataSource("This watch has not reported any data", System.Windows.Media.Colors.Red) {DisplayStyle = ScalarDataDisplayStyle.Graph};
					break;
			}
		}

		public bool Paused
		{
			get{return _Paused;}
			set
			{
				_Paused = value;

				// One byte at the watch address tells the target whether to report: 0 while
				// paused, 1 while running.
				_GDBSession.WriteMemory(_Address, new byte[] { (byte)(value ? 0 : 1) }, 1);
			}
		}

		/// <summary>
		/// Returns whichever single buffer the constructor created.
		/// </summary>
		public IRealTimeWatchDataSource SelectedDataSource => _EventData ?? (IRealTimeWatchDataSource)_OccupancyData ?? _ScalarData;
		/// <summary>
		/// Each provider has a single source, so the index stays 0 and assignments are ignored.
		/// </summary>
		public int SelectedSourceIndex { get => 0; set {} }


		public event PropertyChangedEventHandler PropertyChanged;

		public RealtimeDataSourceType[] SupportedSources => new RealtimeDataSourceType[] { new RealtimeDataSourceType {Name = TypeLabel } };

		private string TypeLabel
		{
			get
			{
				switch (_Type)
				{
					case WatchType.EventStream: return "Custom events";
					case WatchType.ExecutionTime: return "Execution time";
					case WatchType.ScalarGraph: return "Custom graph";
					default: return "Error";
				}
			}
		}

		public void DiscardCollectedData()
		{
			_EventData?.DiscardCollectedData();
			_OccupancyData?.DiscardCollectedData();
			_ScalarData?.DiscardCollectedData();
		}
		public void Dispose()
		{
			// Writes 0 to stop the watch on the target, unless a newer provider now owns the address.
			// Failures are ignored so the registry entry is still removed when the session is gone.
			bool isCurrent = false;
			try
			{
				lock (_Monitor.mProvidersByAddress)
					isCurrent = _Monitor.mProvidersByAddress.TryGetValue(_Address, out var current) && current == this;
			}
			catch {}
			if (isCurrent)
				try { _GDBSession.WriteMemory(_Address, new byte[1], 1); } catch {}
			
			try
			{
				lock (_Monitor.mProvidersByAddress)
				{
					if (_Monitor.mProvidersByAddress.TryGetValue(_Address, out var val))
						if (val == this)
							_Monitor.mProvidersByAddress.Remove(_Address);
				}
			}
			catch {}
		}

		public void HandleRecord(ConstantFormatter.ConstantKind.ObjectIdRecord rec)
		{
			// A taken record only remembers its start time; the next non-taken event record closes
			// the interval. For example, taken at 100 and released at 160 adds an interval with
			// Start 100 and Length 60. A release with no pending taken record adds nothing, and
			// either way the pending record is cleared.
			if (rec is ConstantFormatter.ConstantKind.ObjectEventRecord)
			{
				var res = rec as ConstantFormatter.ConstantKind.ObjectEventRecord;
				if(res.IsTakenRecord)
				{
					_LastResourceTakenRecord = res;
					return;
				}
				else if(_LastResourceTakenRecord != null)
				{
					_OccupancyData?.AddRecord(new ResourceOccupancyRecord { Start = _LastResourceTakenRecord.StartTime, Length = res.StartTime - _LastResourceTakenRecord.StartTime });
				}
				_LastResourceTakenRecord = null;
			}
			else if(rec is ConstantFormatter.ConstantKind.ScalarRecord)
			{
				var scal = rec as ConstantFormatter.ConstantKind.ScalarRecord;
				// Because of the null-conditional calls, a record whose kind does not match the
				// watch type is dropped.
				_ScalarData?.AddRecord(scal.Timestamp, scal.value, scal._Label);
			}
			else if(rec is ConstantFormatter.ConstantKind.EventRecord)
			{
				var val = rec as ConstantFormatter.ConstantKind.EventRecord;
				_EventData?.AddRecord(val.Timestamp, val._Label);
			}
		}
	}
}

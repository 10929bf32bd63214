using System;
using System.Collections.Generic;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The records of a real-time watch source, kept in the order of their start times: one that
/// arrives out of order is placed by its start time, and a range query returns, in order, the
/// records that reach into the range.
/// </summary>
public class TimeOrderedRecords<T>
{
	readonly List<T> _Records = new List<T>();
	readonly Func<T, ulong> _Start, _End;

	/// <summary>
	/// end gives the time a record lasts until; without it a record is a point in time.
	/// </summary>
	public TimeOrderedRecords(Func<T, ulong> start, Func<T, ulong> end = null)
	{
		_Start = start;
		_End = end;
	}

	public void Add(T record)
	{
		lock (_Records)
		{
			int index = _Records.Count;
			while (index > 0 && _Start(_Records[index - 1]) > _Start(record))
				index--;
			_Records.Insert(index, record);
		}
	}

	/// <summary>
	/// The records that reach into [start, start + size], in order.
	/// </summary>
	public List<T> GetRange(ulong start, ulong size)
	{
		ulong end = start + size < start ? ulong.MaxValue : start + size;
		var result = new List<T>();
		lock (_Records)
		{
			foreach (var rec in _Records)
			{
				if (_Start(rec) > end)
					break;
				if ((_End ?? _Start)(rec) >= start)
					result.Add(rec);
			}
		}
		return result;
	}

	/// <summary>
	/// From the first start to the latest end.
	/// </summary>
	public TimeBounds Bounds
	{
		get
		{
			lock (_Records)
			{
				if (_Records.Count == 0)
					return new TimeBounds();
				ulong end = _Start(_Records[_Records.Count - 1]);
				if (_End != null)
					foreach (var rec in _Records)
						end = Math.Max(end, _End(rec));
				return new TimeBounds(_Start(_Records[0]), end);
			}
		}
	}

	/// <summary>
	/// A copy of all records, in order.
	/// </summary>
	public List<T> ToList()
	{
		lock (_Records)
			return new List<T>(_Records);
	}

	public void Clear()
	{
		lock (_Records)
			_Records.Clear();
	}
}

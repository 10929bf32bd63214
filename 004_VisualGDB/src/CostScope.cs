/*
 * Tallies costs over a walk of nodes, scaling each cost by a running multiplier that nested repeat
 * scopes raise and then restore. Enter charges a node and returns a disposable scope that
 * multiplies the multiplier by the node's factor until it is disposed. Scopes must be disposed in
 * reverse order of entry, because Dispose pops the stack and divides by its own factor.
 * Accumulated takes every scaled cost, but Total grows only while no scope is open.
 */
using System;
using System.Collections.Generic;

public abstract partial class CostScope
{
	public class CounterScope : CostScope
	{
		private uint _multiplier;
		private readonly Stack<MultiplierScope> _scopes;
		private readonly int _defaultRepeatCount;

		public int Total { get; private set; }
		public int Accumulated { get; private set; }

		public CounterScope(int defaultRepeatCount)
		{
			_multiplier = 1;
			_scopes = new Stack<MultiplierScope>();
			_defaultRepeatCount = defaultRepeatCount;
		}

		public override List<yp> Links => null;

		public override void AddCost(uint cost)
		{
			cost *= _multiplier;
			Accumulated += (int)cost;
			if (_scopes.Count == 0)
				Total += (int)cost;
		}

		public void AddScaled(uint totalCost, uint accumulatedCost)
		{
			totalCost *= _multiplier;
			accumulatedCost *= _multiplier;
			Accumulated += (int)accumulatedCost;
			if (_scopes.Count == 0)
				Total += (int)totalCost;
		}

		public IDisposable Enter(ph.h node)
		{
			uint multiplier = 1;
			// A node whose kind is the enum default is not charged and gets no scope, so the
			// caller receives null.
			if (node.a == default(ph.bhb))
				return null;

			if (node.a == ph.bhb.c)
			{
				// A repeat count of zero is raised to 1, so the multiplier never becomes zero and
				// Dispose never divides by zero. For example, a scope of 3 inside a scope of 4
				// gives 12, and disposing it returns the multiplier to 4.
				if (node is ph.a repeated)
					multiplier = Math.Max(repeated.g, 1u);
				AddScaled(1, 5);
			}
			else
				AddCost(1);

			return new MultiplierScope(this, multiplier);
		}

		public void AddRepeat(int count)
		{
			if (_scopes.Count == 0)
				Total += (int)_multiplier;

			// A negative count makes Accumulated use the default repeat count given to the
			// constructor.
			if (count < 0)
			{
				Accumulated += (int)(_defaultRepeatCount * (long)_multiplier);
				return;
			}

			Accumulated += (int)(count * (long)_multiplier);
		}

		private class MultiplierScope : IDisposable
		{
			private readonly CounterScope _owner;
			private readonly uint _factor;

			public MultiplierScope(CounterScope owner, uint factor)
			{
				_owner = owner;
				_factor = factor;
				_owner._scopes.Push(this);
				_owner._multiplier *= factor;
			}

			public void Dispose()
			{
				_owner._scopes.Pop();
				_owner._multiplier /= _factor;
			}
		}
	}
}

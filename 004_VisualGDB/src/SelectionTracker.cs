/*
 * Tracks a set of items and one selected flag, passing item and flag to the supplied action.
 * Changing the flag notifies every current item, while replacing the set notifies only items that
 * enter or leave while selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class SelectionTracker<Ty>
{
	private readonly Action<Ty, bool> _State_Action_;

	private bool _State_;

	private readonly HashSet<Ty> _States_ = new HashSet<Ty>();

	public SelectionTracker(Action<Ty, bool> stateAction)
	{
		_State_Action_ = stateAction;
	}

	public bool Selected
	{
		get
		{
			return _State_;
		}
		set
		{
			if (_State_ != value)
			{
				_State_ = value;
				foreach (Ty state_ in _States_)
				{
					_State_Action_.Invoke(state_, _State_);
				}
			}
		}
	}

	public void SetItems(Ty[] states)
	{
		// Null counts as no items and duplicates collapse; when selected, old {a,b} and new {b,c}
		// send a false and c true, leaving b alone.
		if (states == null)
		{
			states = new Ty[0];
		}
		HashSet<Ty> hashSet = new HashSet<Ty>(states);
		if (Selected)
		{
			foreach (Ty states_ in _States_)
			{
				if (!hashSet.Contains(states_))
				{
					_State_Action_.Invoke(states_, false);
				}
			}
			foreach (Ty item in hashSet)
			{
				if (!_States_.Contains(item))
				{
					_State_Action_.Invoke(item, true);
				}
			}
		}
		_States_.Clear();
		foreach (Ty item2 in hashSet)
		{
			_States_.Add(item2);
		}
	}

	public Ty[] Items
	{
		get
		{
			return _States_.ToArray();
		}
	}

	public void Refresh()
	{
		foreach (Ty states_ in _States_)
		{
			_State_Action_.Invoke(states_, Selected);
		}
	}
}

/*
 * Tracks which node categories occur in the current node set and which of them are switched on, as
 * two 32-bit masks. Each category value becomes a mask, nodes OR theirs into the present mask
 * through UpdateFromNodes, and TypeFilter objects set or clear their bits in the shared enabled
 * mask. SetCurrentKey stores the enabled mask for the old context, then restores or resets it for
 * the new one. Passes tests a node against the enabled bits.
 */
using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;

public class NodeTypeFilter<NodeType, NodeTypeEnum>
{
	private readonly Func<NodeType, NodeTypeEnum> _SingleTestFunction;
	private readonly Func<NodeType, NodeTypeEnum[]> _MultiTestFunction;
	private object _Context;

	public NodeTypeFilter(Func<NodeType, NodeTypeEnum> testFunction)
	{
		this._SingleTestFunction = testFunction;
	}

	public NodeTypeFilter(Func<NodeType, NodeTypeEnum[]> testFunction)
	{
		this._MultiTestFunction = testFunction;
	}

	private bool UsesSingleTestFunction
	{
		get { return _SingleTestFunction != null; }
	}

	private List<TypeFilter> _Filters = new List<TypeFilter>();

	/// <summary>
	/// In single-test mode the enum value is used directly as a mask; otherwise it is a bit index,
	/// so value 3 becomes 1 &lt;&lt; 3 = 8.
	/// </summary>
	private uint ValueToMask(NodeTypeEnum v)
	{
		var rs = Convert.ToUInt32(v);
		if (!UsesSingleTestFunction)
			rs = 1U << (int)rs;
		return rs;
	}

	uint _FilterMask;
	/// <summary>
	/// All bits set means every filter counts as enabled until one clears its bits.
	/// </summary>
	uint _EnabledFilters = uint.MaxValue;
	Dictionary<object, uint> _ContextMasks = new Dictionary<object, uint>();

	private uint ValueToMask(NodeType node)
	{
		if (UsesSingleTestFunction)
			return ValueToMask(_SingleTestFunction(node));
		else
		{
			uint rs = 0;
			foreach (var v in _MultiTestFunction(node).EnsureNotNull())
				rs |= ValueToMask(v);
			return rs;
		}
	}

	private void OnFiltersChanged()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public ISimpleTypeBasedFilter CreateFilter(NodeTypeEnum mask)
	{
		var f = new TypeFilter(this, ValueToMask(mask));

		_Filters.Add(f);
		return f;
	}

	public ISimpleTypeBasedFilter CreateFilterFromTypes(params NodeTypeEnum[] values)
	{
		// Combining values by OR only makes sense when each value is a bit index.
		if (UsesSingleTestFunction)
			throw new Exception("This version of CreateFilter only works when NodeTypeEnum needs shifting");
		uint v = 0;
		foreach(var val in values)
			v |= ValueToMask(val);

		var f = new TypeFilter(this, v);

		_Filters.Add(f);
		return f;

	}

	public bool HasCurrentTypes { get { return _FilterMask != 0; } }
	public bool IsFilteredOut
	{
		get
		{
			// A node set with no recorded types is never reported as filtered out.
			return HasCurrentTypes && ((_FilterMask & _EnabledFilters) == 0);
		}
	}

	public void EnableAll()
	{
		foreach (var f in _Filters)
			f.IsEnabled = true;
		OnFiltersChanged();
	}

	public void SetCurrentKey(object context = null)
	{
		// The outgoing context's choices are saved before switching.
		if (_Context != null)
			_ContextMasks[_Context] = _EnabledFilters;
		_Context = context;
		// TryGetValue writes 0 to the out field on a miss, so it must be reset to all-enabled
		// here.
		if (context == null || !_ContextMasks.TryGetValue(context, out _EnabledFilters))
			_EnabledFilters = uint.MaxValue;

		// The present mask starts empty, so UpdateFromNodes must follow to fill it again.
		_FilterMask = 0;
		foreach (var f in _Filters)
			f.Refresh();
	}

	public void UpdateFromNodes(IEnumerable<NodeType> data)
	{
		foreach (var n in data)
			_FilterMask |= ValueToMask(n);
		foreach (var f in _Filters)
			f.Refresh();
	}

	public event EventHandler Changed;

	public bool Passes(NodeType n)
	{
		// With no types recorded, every node passes.
		if (_FilterMask == 0)
			return true;
		return ((ValueToMask(n) & _EnabledFilters) != 0);
	}

	class TypeFilter : ObservableBase, ISimpleTypeBasedFilter
	{
		public readonly uint Mask;
		bool _IsVisible;
		bool _IsEnabled;
		NodeTypeFilter<NodeType, NodeTypeEnum> _List;

		private bool GetIsVisible()
		{
			return (_List._FilterMask & Mask) != 0;
		}

		private bool GetIsEnabled()
		{
			return (_List._EnabledFilters & Mask) != 0;
		}

		/// <summary>
		/// The getter stores what it returns so Refresh can detect later changes.
		/// </summary>
		public bool IsVisible => _IsVisible = GetIsVisible();

		public TypeFilter(NodeTypeFilter<NodeType, NodeTypeEnum> list, uint mask)
		{
			_List = list;
			Mask = mask;
		}

		public bool IsEnabled
		{
			get { return _IsEnabled = GetIsEnabled(); }
			set
			{
				if (value)
					_List._EnabledFilters |= Mask;
				else
					_List._EnabledFilters &= ~Mask;
				OnPropertyChanged(nameof(IsEnabled));
				_List.OnFiltersChanged();
			}
		}

		public void Refresh()
		{
			// Change events are raised only when the shared masks now differ from the values last
			// read through the properties.
			if (GetIsEnabled() != _IsEnabled)
				OnPropertyChanged(nameof(IsEnabled));
			if (GetIsVisible() != _IsVisible)
				OnPropertyChanged(nameof(IsVisible));
		}
	}
}

using System;
using System.Collections.Generic;
using MeldeTia.Tools;

/// <summary>
/// Holds definitions keyed by local entity id and resolves the links between them. It rewrites
/// local type ids in function tables to each definition's identity, or to Invalid when the id is
/// unknown. AddType registers definitions. Resolve runs two passes with a temporary resolver for
/// global ids. RemapTokens or RemapTable then translate ids and may empty the dictionary.
/// </summary>
public class TypeCollection : Scope
{
	private Scope _FrozenResolver;

	internal Definition AddType(long typeID, Definition type)
	{
		if (_Types == null)
			throw new InvalidOperationException("Cannot add new types to a completed type collection");
		var ret = EntityId.FromUlong((ulong)typeID);
		_Types[ret] = type;
		type.AttachToCollection(this, ret);
		return type;
	}

	public override Definition FindType(EntityId id)
	{
		// Global ids are looked up only through the resolver set during Resolve; outside it this
		// returns null.
		if (id.IsGlobal)
			return _FrozenResolver?.FindType(id);
		return _Types.GetOrDefault(id);
	}

	public IEnumerable<Definition> Types { get { return _Types.Values; } }

	internal void Resolve(TypeDictionary.ResolveScope status)
	{
		try
		{
			_FrozenResolver = status;
			using (status.StartStage(this, _Types.Count))
			{
				// Every definition establishes links before any is finished in the second loop,
				// which shares one walker for cache invalidation.
				foreach (var t in _Types.Values)
					t.EstablishLinks(status);
				Definition.TypeWalker h = new Definition.TypeWalker();
				foreach (var t in _Types.Values)
				{
					t.InvalidateRefCache(h);
					t.FinishRead(status);
				}
			}
		}
		finally
		{
			_FrozenResolver = null;
		}
	}

	internal void RemapTokens(CompilationUnit.Function2[] arr)
	{
		for (int i = 0; i < arr.Length; i++)
			if (arr[i].Type.IsLocal)
			{
				Definition t;
				if (_Types.TryGetValue(arr[i].Type, out t))
					arr[i].Type = t.Identity;
				else
					arr[i].Type = EntityId.Invalid;
			}
		_Types.Clear();
	}

	internal void RemapTable(CompilationUnit functionList, bool clear)
	{
		if (functionList != null)
			for (int i = 0, cnt = functionList.PointerCount; i < cnt; i++)
			{
				EntityId id = functionList.GetTypeAtIndex(i);
				if (id.IsLocal)
				{
					Definition r;
					if (_Types.TryGetValue(id, out r))
						functionList.SetTypeAtIndex(i, r.Identity);
					else
						functionList.SetTypeAtIndex(i, EntityId.Invalid);
				}

			}
		if (clear)
			_Types.Clear();
	}

	private Dictionary<EntityId, Definition> _Types = new Dictionary<EntityId, Definition>();
}

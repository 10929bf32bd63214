using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The types of all units of a symbol collection, merged: a named type declared alike in several
/// units is kept once. Types are found by global ids.
/// </summary>
public class TypeDictionary : Scope
{
	readonly List<Definition> _Types;

	TypeDictionary(List<Definition> types)
	{
		_Types = types;
	}

	public IEnumerable<Definition> Types => _Types;

	public override Definition FindType(EntityId id)
	{
		int index = id.GetIndex();
		if (index < 1 || index > _Types.Count)
			return null;
		return _Types[index - 1];
	}

	public void Write(BinaryWriter w)
	{
		w.Write(_Types.Count);
		foreach (var t in _Types)
			t.Write(w);
	}

	public static TypeDictionary Read(BinaryReader r)
	{
		var types = new List<Definition>();
		var result = new TypeDictionary(types);
		int count = r.ReadInt32();
		for (int i = 0; i < count; i++)
			types.Add(Definition.Read(r, result, EntityId.FromLocalIndex(i + 1)));
		return result;
	}

	/// <summary>
	/// Collects the types of the units while they are resolved, giving each a global id.
	/// </summary>
	public class ResolveScope : Scope
	{
		readonly List<Definition> _Types = new List<Definition>();
		readonly Dictionary<string, int> _Named = new Dictionary<string, int>();
		TypeCollection _Stage;

		/// <summary>
		/// Begins taking the types of one collection; disposing the result ends it.
		/// </summary>
		public IDisposable StartStage(TypeCollection collection, int count)
		{
			if (_Stage != null)
				throw new InvalidOperationException("Another type collection is being resolved");
			_Stage = collection;
			_Types.Capacity = Math.Max(_Types.Capacity, _Types.Count + count);
			return new ActionDisposable(() => _Stage = null);
		}

		/// <summary>
		/// Adds a type and returns its global id. A named type already added with the same kind and
		/// file gets the id of that one, unless both are full definitions of different sizes; a full
		/// definition takes the place of a mere declaration.
		/// </summary>
		internal EntityId Add(Definition definition)
		{
			string key = definition.Name == null ? null : string.Format("{0}\0{1}\0{2}", definition.Tag, definition.Name, definition.filePath);
			int index;
			if (key != null && _Named.TryGetValue(key, out index))
			{
				var existing = _Types[index];
				if (existing._isCopy && !definition._isCopy)
				{
					_Types[index] = definition;
					return EntityId.FromLocalIndex(index + 1);
				}
				if (definition._isCopy || existing.ByteSize == definition.ByteSize)
					return EntityId.FromLocalIndex(index + 1);
			}
			_Types.Add(definition);
			if (key != null && !_Named.ContainsKey(key))
				_Named[key] = _Types.Count - 1;
			return EntityId.FromLocalIndex(_Types.Count);
		}

		public override Definition FindType(EntityId id)
		{
			int index = id.GetIndex();
			if (index < 1 || index > _Types.Count)
				return null;
			return _Types[index - 1];
		}

		public TypeDictionary Finish()
		{
			return new TypeDictionary(new List<Definition>(_Types));
		}
	}
}

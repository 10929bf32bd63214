/*
 * Keeps an in-memory log of project actions, each paired with a language identifier and a symbol
 * ID. Store wraps its arguments in a StoredAction value and appends it to the public Actions list.
 * The list keeps call order and admits duplicates. StoredAction compares by value across all three
 * fields.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>Tracks actions that were taken in one or multiple projects</summary>
public class ActionStore
{
	/// <summary>Records a project manipulation action</summary>
	public void Store(string languageID, DriverSpecificSymbolID symbol, ActionBody action)
	{
		// Nothing is checked or de-duplicated, so every call appends an entry, even when an equal
		// one is already in the list.
		Actions.Add(new StoredAction(languageID, symbol, action));
	}

	/// <summary>Recorded actions</summary>
	public readonly List<StoredAction> Actions = new List<StoredAction>();

	public struct StoredAction : IEquatable<StoredAction>
	{
		public StoredAction(string languageID, DriverSpecificSymbolID id, ActionBody action)
			: this()
		{
			LanguageId = languageID;
			Id = id;
			Action = action;
		}

		public string LanguageId { get; set; }
		public DriverSpecificSymbolID Id { get; set; }
		public ActionBody Action { get; set; }

		public override string ToString()
		{
			return "StoredAction { LanguageID = " + LanguageId + ", ID = " + Id.ToString() + ", Action = " + Action.ToString() + " }";
		}

		public static bool operator !=(StoredAction left, StoredAction right)
		{
			return !(left == right);
		}

		public static bool operator ==(StoredAction left, StoredAction right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Multiplies the running hash by a fixed constant before adding each field's hash, so
			// the field order affects the result.
			int hash = EqualityComparer<string>.Default.GetHashCode(LanguageId);
			hash = hash * -1521134295 + EqualityComparer<DriverSpecificSymbolID>.Default.GetHashCode(Id);
			return hash * -1521134295 + EqualityComparer<ActionBody>.Default.GetHashCode(Action);
		}

		public override bool Equals(object obj)
		{
			// A boxed value of any other type, or null, compares unequal.
			return obj is StoredAction && Equals((StoredAction)obj);
		}

		public bool Equals(StoredAction other)
		{
			return EqualityComparer<string>.Default.Equals(LanguageId, other.LanguageId)
				&& EqualityComparer<DriverSpecificSymbolID>.Default.Equals(Id, other.Id)
				&& EqualityComparer<ActionBody>.Default.Equals(Action, other.Action);
		}

		public void Deconstruct(out string languageID, out DriverSpecificSymbolID id, out ActionBody action)
		{
			languageID = LanguageId;
			id = Id;
			action = Action;
		}
	}
};

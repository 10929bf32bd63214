/*
 * Captures a session's state flags as a value type, classifies them into a StateKind and compares
 * snapshots on flags, depth, lock and version, ignoring session, label, indexes and position.
 */
using System.Collections.Generic;

public struct StateSnapshot
{
	public enum StateKind { Unknown, Idle, Ready, Waiting, Finished };

	public IChangeNotifier2 Session;
	public string Label;
	public bool IsActive;
	public bool IsPrimary;
	public bool IsSecondary;
	public int Depth;
	public bool IsLocked;
	public ulong Version;
	public List<int> Indexes;
	public int Position;

	/// <summary>
	/// Neither flag gives Idle; primary alone gives Waiting at depth 0, otherwise Idle; secondary
	/// alone gives Ready; both flags give Ready at nonzero depth, and at depth 0 fall through to
	/// Unknown.
	/// </summary>
	public StateKind Kind
	{
		get
		{
			if ((IsPrimary == false && IsSecondary == false) || (IsPrimary == true && IsSecondary == false && Depth != 0))
				return StateKind.Idle;

			if (IsPrimary == true && IsSecondary == false && Depth == 0)
				return StateKind.Waiting;

			if ((IsPrimary == false && IsSecondary == true) || (IsPrimary == true && IsSecondary == true && Depth != 0))
				return StateKind.Ready;

			return StateKind.Unknown;
		}
	}

	/// <summary>
	/// Stops at the first differing field; since Kind uses only compared fields, equivalent
	/// snapshots always share a Kind.
	/// </summary>
	public bool IsEquivalentTo(StateSnapshot other)
	{
		if (IsActive != other.IsActive)
			return false;

		if (IsPrimary != other.IsPrimary)
			return false;

		if (IsSecondary != other.IsSecondary)
			return false;

		if (Depth != other.Depth)
			return false;

		if (IsLocked != other.IsLocked)
			return false;

		if (Version != other.Version)
			return false;

		return true;
	}

	/// <summary>
	/// Label stays null in a default-constructed snapshot.
	/// </summary>
	public override string ToString()
	{
		return Label;
	}
}

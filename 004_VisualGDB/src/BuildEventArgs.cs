using System;
using System.Collections.Generic;

/// <summary>
/// Passed to the property pages while they export their settings: holds the pending-changes
/// objects the pages fill (one per type) and what the export makes stale.
/// </summary>
public class BuildEventArgs : EventArgs
{
	readonly Dictionary<Type, object> _PendingChanges = new Dictionary<Type, object>();

	public bool ToolchainDependentSettingsInvalidated { get; private set; }
	public bool IntelliSenseSetupInvalidated { get; private set; }

	public IEnumerable<object> PendingChanges => _PendingChanges.Values;

	public BuildEventArgs()
	{
	}

	/// <summary>
	/// Starts from the changes still pending from an earlier export (null for none), so that an
	/// export adds to them.
	/// </summary>
	public BuildEventArgs(object pendingChanges)
	{
		if (pendingChanges != null)
			_PendingChanges[pendingChanges.GetType()] = pendingChanges;
	}

	/// <summary>
	/// Returns the pending-changes object of the given type, creating it on first use, so pages
	/// exporting into the same type share one object.
	/// </summary>
	public T GetPendingChangesObject<T>() where T : class, new()
	{
		object obj;
		if (!_PendingChanges.TryGetValue(typeof(T), out obj))
			_PendingChanges[typeof(T)] = obj = new T();
		return (T)obj;
	}

	public void InvalidateToolchainDependentSettings() => ToolchainDependentSettingsInvalidated = true;
	public void InvalidateIntelliSenseSetup() => IntelliSenseSetupInvalidated = true;
}

using System;

/// <summary>
/// Follows the loading of a symbol collection unit by unit.
/// </summary>
public interface BuildProgress
{
	/// <summary>
	/// Called before a unit is loaded; returns the collector that sees the unit's code ranges (or
	/// null). Setting cancel stops the loading, keeping the units loaded so far.
	/// </summary>
	Collector CreateCollector(DebugInfo unit, int index, int count, ref bool cancel);

	/// <summary>
	/// A unit failed to load; returning true skips it, false lets the error through.
	/// </summary>
	bool OnAttributeError(DebugInfo unit, Exception ex);

	void OnMessage(string text);
}

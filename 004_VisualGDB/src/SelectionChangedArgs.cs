using System;

/// <summary>
/// Event arguments that carry the current and the previous value.
/// </summary>
public class SelectionChangedArgs<TValue, TInitiator> : EventArgs {
	/// <summary>
	/// The initiator that triggered this event.
	/// </summary>
	public readonly TInitiator Initiator;

	/// <summary>
	/// Value that was previously stored.
	/// </summary>
	public readonly TValue HistoricValue;

	/// <summary>
	/// Value that is stored now.
	/// </summary>
	public readonly TValue CurrentValue;

	/// <summary>
	/// Parameter order differs from field order: current value first, initiator second, historic
	/// value last. Swapping the two values still compiles when the types match.
	/// </summary>
	public SelectionChangedArgs (TValue CurrentValue, TInitiator Initiator, TValue HistoricValue) {
		this.CurrentValue = CurrentValue;
		this.HistoricValue = HistoricValue;
		this.Initiator = Initiator;
	}
}

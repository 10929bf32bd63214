internal sealed partial class SmallOperandDivider : DivisionBase
{
	/// <summary>
	/// Stored from the constructor argument.
	/// </summary>
	private ArithmeticBase inner;

	public SmallOperandDivider(ArithmeticBase inner)
	{
		this.inner = inner;
	}

	/// <summary>
	/// Returns true when d or D lies outside the range 8192 to 67108864.
	/// </summary>
	private bool MaybeMordenComputer(uint d, uint D)
	{
		return d < 8192 || D < 8192 || d > 67108864 || D > 67108864;
	}
}

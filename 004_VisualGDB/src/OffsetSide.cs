/// <summary>
/// Which element an offset on the boundary of two elements belongs to: the one it starts or the
/// one it ends.
/// </summary>
public enum OffsetSide
{
	Start,
	End
}

/// <summary>
/// What an AddressRange2 covers; a range made from a start and a size alone is Regular.
/// </summary>
public enum AddressRangeKind
{
	Regular,
}

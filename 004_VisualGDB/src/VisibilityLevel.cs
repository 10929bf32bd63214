/// <summary>
/// Ordered visibility levels running from Hidden at 0 to High at 3.
/// </summary>
public enum VisibilityLevel
{
	Hidden = 0,
	Low = 1,
	Normal = 2,
	High = 3,
}

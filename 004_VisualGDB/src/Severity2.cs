/// <summary>
/// Levels 1, 2 and 4 plus Unknown as -1; a default value of 0 matches no member.
/// </summary>
public enum Severity2 : int
{
	Normal = 1,
	High = 2,
	Critical = 4,
	Unknown = -1,
}

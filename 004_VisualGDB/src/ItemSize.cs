public enum ItemSize : int
{
	/// <summary>
	/// No size class: the symbol as the engine names it (CodeJumpsService's definition lookup).
	/// </summary>
	Normal = 0,
	Small = 1,
	Medium = 2,
	Large = 3,
	Huge = 5,
	Maximal = 15,
}

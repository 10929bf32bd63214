/// <summary>
/// Five sequential progress phases, numbered from Start at 0 to Finish at 4.
/// </summary>
public enum ProgressPhase
{
	Start = 0,
	Connect = 1,
	Build = 2,
	Deploy = 3,
	Finish = 4,
}

/// <summary>
/// The progress of a synchronization: what it is doing (Action), how much of how much it has
/// done (Done of Total bytes), and that as a fraction (Fraction; negative when the total is not
/// known yet).
/// </summary>
public class ProgressEventArgs
{
	public string Action;
	public long Done;
	public long Total;
	public double Fraction = -1;
}

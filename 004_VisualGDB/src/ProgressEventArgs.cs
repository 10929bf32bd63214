/// <summary>
/// The progress of a synchronization: what it is doing (a), how much of how much it has done
/// (c of d bytes), and that as a fraction (h; negative when the total is not known yet).
/// </summary>
public class ProgressEventArgs
{
	public string a;
	public long c;
	public long d;
	public double h = -1;
}

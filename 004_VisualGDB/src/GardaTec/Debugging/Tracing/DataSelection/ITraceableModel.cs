namespace GardaTec.Debugging.Tracing.DataSelection
{
	/// <summary>
	/// The traceable data that the data selection control picks from.
	/// </summary>
	public interface ITraceableModel
	{
	}
}

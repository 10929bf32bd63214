namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A document whose contents are read again on demand.
	/// </summary>
	public interface IRefreshable2
	{
		void ReloadContents();
	}
}

namespace VisualGDB.Add_In.Tool_Windows
{
	/// <summary>
	/// A tool window that shows whether its content is still being loaded.
	/// </summary>
	public interface ILoadStatusListener
	{
		void SetLoadInProgressStatus(bool loadInProgress);
	}
}

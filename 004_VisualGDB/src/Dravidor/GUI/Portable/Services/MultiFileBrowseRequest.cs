namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Options of an open dialog that lets the user pick several files.
	/// </summary>
	public class MultiFileBrowseRequest
	{
		public string Title, Filter, InitialDir;

		public MultiFileBrowseRequest(string title, string filter, string initialDir)
		{
			Title = title;
			Filter = filter;
			InitialDir = initialDir;
		}
	}
}

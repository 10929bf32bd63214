namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Options of a single-file open or save dialog. Filter uses the "Name|*.ext" form.
	/// </summary>
	public class FileBrowseRequest
	{
		public FileDialogType Type;
		public string Title, Filter, InitialDir, InitialValue;

		public FileBrowseRequest()
		{
		}

		public FileBrowseRequest(FileDialogType type, string title, string filter)
		{
			Type = type;
			Title = title;
			Filter = filter;
		}
	}
}

using System;

/// <summary>
/// The editor buffer that shows an open file and the version of its text that the file's last
/// check parse was reported to (EditorContext.ContentTracker, updated by ParseRequestHandler's
/// outline reporter). Changed is raised when another buffer or another version is reported; a
/// version reported again changes nothing.
/// </summary>
public class EditorContentTracker
{
	readonly object _Lock = new object();
	EditorSession _Buffer;
	int _Version = -1;

	public event EventHandler Changed;

	public EditorSession Buffer
	{
		get
		{
			lock (_Lock)
				return _Buffer;
		}
	}

	public int Version
	{
		get
		{
			lock (_Lock)
				return _Version;
		}
	}

	public void Update(EditorSession buffer, int version)
	{
		lock (_Lock)
		{
			if (buffer == _Buffer && version == _Version)
				return;
			_Buffer = buffer;
			_Version = version;
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}
}

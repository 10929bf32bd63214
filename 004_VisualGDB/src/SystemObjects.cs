/*
 * Holds a directory/file pair and the event argument types for server events, which either carry
 * no data or carry a message text.
 */
using System;

public struct PathLocation
{
	public readonly string Directory;
	public readonly string FileName;

	public PathLocation(string directory, string fileName)
	{
		Directory = directory;
		FileName = fileName;
	}

	public string FullPath
    {
        get
        {
			// A null or empty FileName makes FullPath just the directory.
			if (!String.IsNullOrEmpty(FileName))
				return System.IO.Path.Combine(Directory, FileName);
			else
				return Directory;
        }
    }
}

public abstract class ServerEventArgs : EventArgs
{
    /// <summary>
    /// The protected constructor limits instances to the nested derived types and other subclasses.
    /// </summary>
    protected ServerEventArgs()
    {
    }
    public class EmptyEventArgs : ServerEventArgs
    {
        public EmptyEventArgs()
        {
        }
    }
    public class MessageEventArgs : ServerEventArgs
    {
        public readonly string Message;
        public MessageEventArgs(string message)
        {
            this.Message = message;
        }
    }
}

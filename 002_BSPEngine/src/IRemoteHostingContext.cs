/*
 * Interface for a remote host: runs single commands returning a result, runs titled command
 * sequences, and lists or browses files.
 */
namespace BSPEngine
{
    public interface IRemoteHostingContext
    {
        string HostName { get; }
        RemoteHostingParameters Parameters { get; }
        RemoteCommandRunResult RunRemoteCommand(RemoteCommand command);
        void RunRemoteCommandSequence(string title, RemoteCommand[] commands);
        string BrowseForFiles(string initialDirectory, string title, string filter);
        string[] GetFilesInDirectory(string directory, bool recursive);
    }
}

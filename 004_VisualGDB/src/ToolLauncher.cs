using System;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;

/// <summary>
/// Runs CMake for a file-API client on the build host, through the host's connection: writes the
/// query files into the build directory, starts the configure command there and gives the reply
/// directory to the reader (on this computer as it is; from a remote host, copied into a local
/// directory first).
/// </summary>
public class ToolLauncher : IDisposable
{
    readonly CommandRunner2 _Connection;
    readonly CommandLineAction _Command;
    readonly string _BuildDirectory;

    public ToolLauncher(CommandRunner2 connection, CommandLineAction command, string buildDirectory)
    {
        _Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _Command = command;
        _BuildDirectory = buildDirectory;
    }

    string GetPath(string relativePath) => _BuildDirectory.TrimEnd('/', '\\') + "/" + relativePath;

    /// <summary>
    /// Writes each request under the build directory (its directory is created when missing).
    /// </summary>
    public void CreateFiles(QueryRequest[] requests)
    {
        foreach (var request in requests)
        {
            string path = GetPath(request.Path);
            int slash = path.LastIndexOf('/');
            string dir = path.Substring(0, slash);
            _Connection.TryCreateDirectory(dir);
            if (!_Connection.WriteTextFile(dir, path.Substring(slash + 1), request.Contents ?? ""))
                throw new Exception("Failed to create " + path);
        }
    }

    /// <summary>
    /// The configure run, not started yet.
    /// </summary>
    public CMakeSession CreateSession() => _Connection.CreateAsyncProcess(_Command);

    /// <summary>
    /// The reply directory on this computer, or null when the build directory is on a remote
    /// host (the reply is then copied with CreateFile).
    /// </summary>
    public string ReadReplyFile(string replyDirectory)
    {
        if (!_Connection.IsLocal)
            return null;
        return Path.GetFullPath(GetPath(replyDirectory));
    }

    /// <summary>
    /// Copies the files of the remote reply directory into the local directory.
    /// </summary>
    public void CreateFile(string replyDirectory, string localDirectory)
    {
        string remoteDir = GetPath(replyDirectory);
        var listing = _Connection.RunCommand("ls", "-1 \"" + remoteDir + "\"");
        if (!listing.Success)
            throw new DirectoryNotFoundException("Could not list " + remoteDir);

        Directory.CreateDirectory(localDirectory);
        foreach (var name in listing.OutputLines.Select(l => l.Trim()).Where(l => l != ""))
            if (!_Connection.TryDownloadFile(remoteDir + "/" + name, Path.Combine(localDirectory, name), out string error))
                throw new Exception("Failed to download " + remoteDir + "/" + name + ": " + error);
    }

    /// <summary>
    /// The connection belongs to the project context and stays open.
    /// </summary>
    public void Dispose()
    {
    }
}

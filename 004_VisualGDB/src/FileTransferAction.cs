using ZalmeZa.Commands;

/// <summary>
/// One file copied from one machine to another (a built file deployed to the machine it runs
/// on). A host that is not set is this computer.
/// </summary>
public class FileTransferAction
{
    public RemoteHostSettings SourceHost;
    public string SourceFilePath;
    public RemoteHostSettings DestinationHost;
    public string DestinationFilePath;

    /// <summary>
    /// A copy whose paths have the project's variables expanded.
    /// </summary>
    public FileTransferAction ExpandVariables(BuildEnvironment env)
    {
        return new FileTransferAction
        {
            SourceHost = SourceHost, SourceFilePath = env.ExpandVariables(SourceFilePath), DestinationHost = DestinationHost, DestinationFilePath = env.ExpandVariables(DestinationFilePath)
        };
    }
}

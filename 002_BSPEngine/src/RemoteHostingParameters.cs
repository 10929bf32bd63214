namespace BSPEngine
{
    /// <summary>
    /// How the remote host of an IRemoteHostingContext is used.
    /// </summary>
    public class RemoteHostingParameters
    {
    }
}

namespace BSPEngine
{
    /// <summary>
    /// One toolchain of a DownloadableToolchainSet.
    /// </summary>
    public class DownloadableToolchain
    {
    }
}

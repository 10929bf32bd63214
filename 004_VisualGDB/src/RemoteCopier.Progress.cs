/// <summary>
/// The progress reports of a directory transfer (RemoteCopier in SSHTransfers.cs), which the WSL
/// directory mirror (CommandRunnerBase.MirrorDirectory) takes too.
/// </summary>
public partial class RemoteCopier
{
    public enum ProgressKind
    {
        Listing,
        Transferring,
        Completed,
        Finished,
        Failed
    };

    public delegate void ProgressHandler(ProgressInfo progressInfo);

    public struct ProgressInfo
    {
        public readonly ProgressKind Kind;
        public readonly string Path;
        public readonly int Files;
        public readonly int Directories;
        public readonly long Transferred;
        public readonly long Total;

        public ProgressInfo(ProgressKind kind, string path, int files, int directories, long transferred, long total)
        {
            Kind = kind;
            Path = path;
            Files = files;
            Directories = directories;
            Transferred = transferred;
            Total = total;
        }
    }
}

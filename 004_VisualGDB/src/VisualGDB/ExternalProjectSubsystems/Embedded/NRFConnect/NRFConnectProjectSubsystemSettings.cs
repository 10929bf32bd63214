namespace VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect
{
    /// <summary>
    /// Settings of an nRF Connect project: the directory that the project's own copies of board
    /// definitions go under (its boards/... layout kept), which may hold $(ProjectDir).
    /// </summary>
    public class NRFConnectProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public string BoardRoot;
    }
}

using VisualGDB.ExternalProjectSubsystems.Embedded;

/// <summary>
/// Python client for the NRFConnect SDK: the Python that runs west and the SDK's scripts for a
/// checkout of the given SDK version.
/// </summary>
public class NrfConnectPythonClient : PythonClientSubsystem
{
    public NrfConnectPythonClient(string version)
        : base(PythonClientType.NRFConnect, version)
    {
    }
}

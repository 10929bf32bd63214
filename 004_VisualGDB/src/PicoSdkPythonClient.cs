using VisualGDB.ExternalProjectSubsystems.Embedded;

/// <summary>
/// Python client for the Pico SDK: the Python that a PicoSDK project's CMake configuration puts
/// on PATH for the SDK's scripts, chosen by the SDK's version.
/// </summary>
public class PicoSdkPythonClient : PythonClientSubsystem
{
    public PicoSdkPythonClient(string version)
        : base(PythonClientType.PicoSDK, version)
    {
    }
}

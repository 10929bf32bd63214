/// <summary>
/// The values of a new mbed project statement: the path it is assigned (the mbed settings hold one
/// statement, so MbedConfiguration makes none).
/// </summary>
partial class ExternalProject
{
    public class ProjectOptions
    {
        public string AssignedPath;
    }
}

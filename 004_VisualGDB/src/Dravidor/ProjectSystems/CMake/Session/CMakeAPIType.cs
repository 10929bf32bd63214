namespace Dravidor.ProjectSystems.CMake.Session
{
    public enum CMakeAPIType
    {
        /// <summary>
        /// Auto tries the server API and falls back to the file API.
        /// </summary>
        Auto, //We should auto-detect server API or fallback to file API
        FileAPI,
        ServerAPI
    }
}

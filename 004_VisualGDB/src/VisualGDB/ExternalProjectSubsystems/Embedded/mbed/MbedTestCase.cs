namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed {
    /// <summary>
    /// One test case that mbed reports for a project: its name, the path as mbed printed it
    /// (relative to the command's working folder) and the resolved full path.
    /// </summary>
    public struct MbedTestCase {
        public string Name;
        public string ReportedPath;
        public string FullPath;

        public override string ToString() => Name;
    }
}

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// What a build of an mbed project does with its tests: list them, or build (and run or
    /// debug) the selected ones.
    /// </summary>
    public class MbedUnitTestBuildContext
    {
        public enum UnitTestMode
        {
            ListTests,
            BuildTests,
            Run,
            Debug,
        }

        public UnitTestMode Mode;
        public MbedTestCase[] SelectedTestCases;
    }
}

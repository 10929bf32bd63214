namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed {
    /// <summary>
    /// A command handler of a tree node that stands for one mbed test case; a command on several
    /// selected nodes collects their test cases through it.
    /// </summary>
    public interface ITestCaseProvider {
        MbedTestCase TestCase { get; }
    }
}

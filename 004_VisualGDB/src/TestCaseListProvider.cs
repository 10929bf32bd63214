/*
 * Wraps an mbed test case list as a project analysis result.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class TestCaseListProvider : ProjectAnalysisResult
{
    public MbedTestCaseList TestCases;

    public TestCaseListProvider(MbedTestCaseList testCases)
    {
        TestCases = testCases;
    }
}

using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using System;

namespace TestTestDiscoverer
{
    /// <summary>
    /// Turns the tests of a test container into the test platform's test cases, run by
    /// VisualGDBTestExecutor.
    /// </summary>
    public class VisualGDBTestDiscoverer
    {
        public const string ExecutorUri = "executor://VisualGDB/TestRunner";

        /// <summary>
        /// The test case of a discovered test; its FullyQualifiedName is the test's ID, by which the
        /// executor selects and finds it again.
        /// </summary>
        public static TestCase BuildTestCase(string source, TestContainer container, CallFrame test)
        {
            TestCase result = new TestCase(test.TestID, new Uri(ExecutorUri), source)
            {
                DisplayName = test.Name ?? test.TestID,
                CodeFilePath = test.FilePath,
                LineNumber = test.LineNumber,
            };
            if (test.SuiteName != null)
                result.Traits.Add("Suite", test.SuiteName);
            foreach (var attr in test.Attributes ?? new string[0])
                result.Traits.Add(attr, "");
            return result;
        }
    }
}

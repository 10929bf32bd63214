using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace TestTestDiscoverer
{
    /// <summary>
    /// Turns the tests of a test container into the test platform's test cases, run by
    /// VisualGDBTestExecutor.
    /// </summary>
    [FileExtension(".vgdbtestcontainer")]
    [DefaultExecutorUri(ExecutorUri)]
    [Export(typeof(ITestDiscoverer))]
    public class VisualGDBTestDiscoverer : ITestDiscoverer
    {
        public const string ExecutorUri = "executor://VisualGDB/TestRunner";

        public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
        {
            foreach (var source in sources)
                using (new VisualGDBTestExtensionShared.TestRunScope(logger))
                using (TestContainer cont = TestContainer.CreateForTestContainer(source, null, null, null))
                    foreach (var test in cont.DiscoverTests())
                        discoverySink.SendTestCase(BuildTestCase(source, cont, test));
        }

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

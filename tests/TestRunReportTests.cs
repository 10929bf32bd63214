using System.IO;
using System.Xml;
using VisualGDB;
using VisualGDB.TestEngine;
using Xunit;

/// <summary>
/// The report of a test run in the MSTest format, which the command-line runner saves for /vsoutput.
/// </summary>
public class TestRunReportTests
{
    [Fact]
    public void TheMSTestReportCanBeSavedWithItsElementsInTheTeamTestNamespace()
    {
        const string ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";
        var report = new TestRunReport { Name = "tests" };
        report.TestRuns.Add(new TestRunReport.TestRun { TestID = "Addition", TestName = "Addition", TestLocation = "tests.c:5", Outcome = TestReportingProtocolReader.TestOutcome.Passed, Output = { "ok" } });

        // The elements themselves are in the namespace that the root declares, so a writer has
        // no clashing default namespace to write and a reader finds them by it.
        var doc = report.ToMSTestReport();
        var names = new XmlNamespaceManager(doc.NameTable);
        names.AddNamespace("t", ns);
        Assert.Equal("Addition", doc.SelectSingleNode("/t:TestRun/t:Results/t:UnitTestResult/@testName", names)?.Value);
        Assert.Equal("ok", doc.SelectSingleNode("//t:Output/t:TextMessages/t:Message", names)?.InnerText);

        var writer = new StringWriter();
        doc.Save(writer);
        var saved = new XmlDocument();
        saved.LoadXml(writer.ToString());
        Assert.Equal(ns, saved.DocumentElement.NamespaceURI);
    }
}

/*
 * Builds a Visual Studio TeamTest 2010 results XML document from collected test runs. Each TestRun
 * holds one test's identity, outcome, duration, output lines and failure details.
 * AttachExtraTestInformation copies attributes onto runs from CallFrame objects matched by test
 * ID. ToMSTestReport writes the definitions section first, giving each run fresh GUIDs, and the
 * entry and result sections reuse those GUIDs, so the sections stay linked only within a single
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MeldeTia.Tools;
using VisualGDB.TestEngine;

namespace VisualGDB
{
	public class TestRunReport
	{
		public string Name;

		public List<TestRun> TestRuns = new List<TestRun>();

		/// <summary>
		/// Fixed GUID written as the testType of every result.
		/// </summary>
		private static readonly Guid VisualGDBTestType = new Guid("436D2D65-4F83-4F73-AEAF-23E60B37BAA9");

		public class TestRun
		{
			public string TestID;
			public string TestLocation;
			public string TestName;
			public string[] TestAttributes;
			public TestReportingProtocolReader.TestOutcome Outcome;

			/// <summary>
			/// These GUIDs are left out of XML serialization; ToMSTestReport assigns them and
			/// overwrites them on every call.
			/// </summary>
			[XmlIgnore]
			public Guid AssignedGUID;

			[XmlIgnore]
			public Guid AssignedExecutionGUID;

			public int Duration;
			public List<string> Output = new List<string>();

			/// <summary>
			/// Defaults to the time the run object was created and is not serialized; the report's
			/// endTime is derived from it plus Duration.
			/// </summary>
			[XmlIgnore]
			public DateTime StartTime = DateTime.Now;

			/// <summary>
			/// Can hold several kinds of objects, but the report uses only the first ErrorSummary
			/// and the first CallStack.
			/// </summary>
			public List<TestReportingProtocolReader.TestFailedPacket.TestObject> Details = new List<TestReportingProtocolReader.TestFailedPacket.TestObject>();
		}

		public XmlDocument ToMSTestReport()
		{
			XmlDocument doc = new XmlDocument();
			const string ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";
			XmlElement root = doc.CreateElement("TestRun", ns);
			root.SetAttribute("id", Guid.NewGuid().ToString());
			root.SetAttribute("name", Name);
			root.SetAttribute("xmlns", ns);
			doc.AppendChild(root);

			XmlElement summary = doc.CreateElement("ResultSummary", ns);
			XmlElement counters = doc.CreateElement("Counters", ns);
			// Every outcome other than Failed counts as passed, so total and executed both equal
			// TestRuns.Count and failed is the remainder; e.g. 5 runs with 1 Failed give passed 4,
			// failed 1, outcome Failed, and an empty list gives 0/0 with outcome Passed.
			int passedCount = TestRuns.Count(r => r.Outcome != TestReportingProtocolReader.TestOutcome.Failed);
			counters.SetAttribute("total", TestRuns.Count.ToString());
			counters.SetAttribute("executed", TestRuns.Count.ToString());
			counters.SetAttribute("passed", passedCount.ToString());
			counters.SetAttribute("failed", (TestRuns.Count - passedCount).ToString());
			summary.AppendChild(counters);
			summary.SetAttribute("outcome", TestRuns.Count == passedCount ? "Passed" : "Failed");
			root.AppendChild(summary);

			// One list id is shared by every entry and result, matching the single "All Tests"
			// list written below.
			Guid testListID = Guid.NewGuid();

			XmlElement definitions = doc.CreateElement("TestDefinitions", ns);
			foreach (TestRun run in TestRuns)
			{
				XmlElement unitTest = doc.CreateElement("UnitTest", ns);
				unitTest.SetAttribute("name", run.TestName);
				// The entry and result loops read these GUIDs, so this loop must run before them.
				run.AssignedGUID = Guid.NewGuid();
				unitTest.SetAttribute("id", run.AssignedGUID.ToString());

				XmlElement execution = doc.CreateElement("Execution", ns);
				run.AssignedExecutionGUID = Guid.NewGuid();
				execution.SetAttribute("id", run.AssignedExecutionGUID.ToString());
				unitTest.AppendChild(execution);

				XmlElement method = doc.CreateElement("TestMethod", ns);
				method.SetAttribute("name", run.TestName);
				method.SetAttribute("className", "");
				method.SetAttribute("codeBase", run.TestLocation);
				unitTest.AppendChild(method);

				definitions.AppendChild(unitTest);
			}
			root.AppendChild(definitions);

			XmlElement entries = doc.CreateElement("TestEntries", ns);
			foreach (TestRun run in TestRuns)
			{
				XmlElement entry = doc.CreateElement("TestEntry", ns);
				entry.SetAttribute("testId", run.AssignedGUID.ToString());
				entry.SetAttribute("executionId", run.AssignedExecutionGUID.ToString());
				entry.SetAttribute("testListId", testListID.ToString());
				entries.AppendChild(entry);
			}
			root.AppendChild(entries);

			XmlElement lists = doc.CreateElement("TestLists", ns);
			XmlElement list = doc.CreateElement("TestList", ns);
			list.SetAttribute("name", "All Tests");
			list.SetAttribute("id", testListID.ToString());
			lists.AppendChild(list);
			root.AppendChild(lists);

			XmlElement results = doc.CreateElement("Results", ns);
			foreach (TestRun run in TestRuns)
			{
				XmlElement result = doc.CreateElement("UnitTestResult", ns);
				result.SetAttribute("executionId", run.AssignedExecutionGUID.ToString());
				result.SetAttribute("testId", run.AssignedGUID.ToString());
				result.SetAttribute("testName", run.TestName);
				// Duration is in milliseconds, so 1500 becomes "00:00:01.5000000" and endTime is
				// StartTime plus 1.5 seconds; both times use invariant culture.
				result.SetAttribute("duration", TimeSpan.FromMilliseconds(run.Duration).ToString());
				result.SetAttribute("startTime", run.StartTime.ToString(CultureInfo.InvariantCulture));
				result.SetAttribute("endTime", run.StartTime.AddMilliseconds(run.Duration).ToString(CultureInfo.InvariantCulture));
				result.SetAttribute("outcome", run.Outcome == TestReportingProtocolReader.TestOutcome.Failed ? "Failed" : "Passed");
				result.SetAttribute("testListId", testListID.ToString());
				result.SetAttribute("testType", VisualGDBTestType.ToString());
				result.SetAttribute("computerName", Environment.MachineName);

				XmlElement output = doc.CreateElement("Output", ns);
				XmlElement messages = doc.CreateElement("TextMessages", ns);
				output.AppendChild(messages);
				foreach (string line in run.Output)
				{
					XmlElement message = doc.CreateElement("Message", ns);
					message.InnerText = line;
					messages.AppendChild(message);
				}

				var errorSummary = run.Details.OfType<TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary>().FirstOrDefault();
				var callStack = run.Details.OfType<TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack>().FirstOrDefault();
				// ErrorInfo appears only when a summary or a call stack was found, and each of its
				// children is added only if its own data is non-null.
				if (errorSummary != null || callStack != null)
				{
					XmlElement errorInfo = doc.CreateElement("ErrorInfo", ns);
					if (errorSummary != null && errorSummary.Summary != null)
					{
						XmlElement message = doc.CreateElement("Message", ns);
						message.InnerText = errorSummary.Summary;
						errorInfo.AppendChild(message);
					}

					if (callStack != null && callStack.Frames != null)
					{
						XmlElement stackTrace = doc.CreateElement("StackTrace", ns);
						StringBuilder builder = new StringBuilder();
						foreach (TestReportingProtocolReader.TestFailedPacket.TestObject.CodeLocation frame in callStack.Frames)
							builder.AppendLine(string.Format("at {0} in {1}:line {2}", frame.Function, frame.File, frame.Line));
						stackTrace.InnerText = builder.ToString();
						errorInfo.AppendChild(stackTrace);
					}

					output.AppendChild(errorInfo);
				}

				result.AppendChild(output);
				results.AppendChild(result);
			}
			root.AppendChild(results);

			// Placed before the root element so the declaration is the document's first node.
			doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", "yes"), doc.DocumentElement);
			return doc;
		}

		public void AttachExtraTestInformation(List<CallFrame> tests)
		{
			// A null TestID is keyed as an empty string, and runs with a null or empty TestID are
			// skipped below, so such CallFrames never attach.
			Dictionary<string, CallFrame> testsByID = DataExtensions.ToOverridingDictionary(tests, t => t.TestID ?? "", null);
			foreach (TestRun run in TestRuns)
			{
				CallFrame test;
				// Runs without a match keep whatever TestAttributes they already had.
				if (!string.IsNullOrEmpty(run.TestID) && testsByID.TryGetValue(run.TestID, out test))
					run.TestAttributes = test.Attributes;
			}
		}
	}
}

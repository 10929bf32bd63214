using System.Xml.Serialization;
using VisualGDB.Common_GUI;

namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	/// <summary>
	/// A test that drives a debug session step by step: it sets breakpoints (at functions or at
	/// code tags in the sources), resumes the program, and checks where and why it stopped, the
	/// values of expressions, the call stack and the clock cycles between two points.
	/// </summary>
	public class EmbeddedIntegrationTest : VisualGDBTestSet.Test
	{
		public TestStep[] Steps;

		[XmlInclude(typeof(Function))]
		[XmlInclude(typeof(CodeTag))]
		public abstract class BreakpointRequest
		{
			public class Function : BreakpointRequest
			{
				public string Name;
			}

			/// <summary>
			/// The line after the tag Name in the file, relative to the test set file.
			/// </summary>
			public class CodeTag : BreakpointRequest
			{
				public string RelativeFilePath;
				public string Name;
			}
		}

		[XmlInclude(typeof(CreateBreakpoint))]
		[XmlInclude(typeof(ModifyBreakpoint))]
		[XmlInclude(typeof(ResumeExecution))]
		[XmlInclude(typeof(RunGDBCommand))]
		[XmlInclude(typeof(SetNextStatement))]
		[XmlInclude(typeof(SetExpressionValue))]
		[XmlInclude(typeof(CheckCondition))]
		[XmlInclude(typeof(VerifyLocation))]
		[XmlInclude(typeof(CreateTimeLabel))]
		[XmlInclude(typeof(VerifyTimeLabel))]
		public abstract class TestStep
		{
			/// <summary>
			/// Where the step stands in the current run.
			/// </summary>
			[XmlIgnore]
			public TrackableTaskStatus Status;

			/// <summary>
			/// BreakpointNumber is the test's own number for the breakpoint, by which later steps
			/// name it.
			/// </summary>
			public class CreateBreakpoint : TestStep
			{
				public int BreakpointNumber;
				public BreakpointRequest BreakpointRequest;
			}

			public class ModifyBreakpoint : TestStep
			{
				public int BreakpointNumber;
				public BreakpointAction Action;
			}

			/// <summary>
			/// Resumes the program; it must then stop at the breakpoint ExpectedBreakpoint, or, when
			/// that is null, for any other reason than a breakpoint.
			/// </summary>
			public class ResumeExecution : TestStep
			{
				public ResumeExecutionType Type;
				public int? ExpectedBreakpoint;
			}

			/// <summary>
			/// Runs a GDB command; where OptionalReplyRegex is set, a line of the reply must match
			/// it.
			/// </summary>
			public class RunGDBCommand : TestStep
			{
				public string Command;
				public string OptionalReplyRegex;
			}

			/// <summary>
			/// Moves the program counter to the line of the tag TagName.
			/// </summary>
			public class SetNextStatement : TestStep
			{
				public string RelativeFilePath;
				public string TagName;
			}

			public class SetExpressionValue : TestStep
			{
				public string Expression;
				public string Value;
			}

			/// <summary>
			/// Condition must evaluate to true or to a non-zero number.
			/// </summary>
			public class CheckCondition : TestStep
			{
				public string Condition;
			}

			/// <summary>
			/// The functions of the call stack, innermost first.
			/// </summary>
			public class VerifyLocation : TestStep
			{
				public string[] CallStackFunctions;
			}

			/// <summary>
			/// Remembers the clock cycle counter under LabelNumber.
			/// </summary>
			public class CreateTimeLabel : TestStep
			{
				public int LabelNumber;
				public string LabelName;
				[XmlIgnore]
				public ulong Timestamp;
			}

			/// <summary>
			/// The cycles since the label LabelNumber (-1: since the stop before the last one) must
			/// lie between MinTicks and MaxTicks; 0 leaves a bound out.
			/// </summary>
			public class VerifyTimeLabel : TestStep
			{
				public int LabelNumber;
				public ulong MinTicks;
				public ulong MaxTicks;
			}
		}
	}
}

using System.Xml;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Software tracing settings of an embedded debug configuration: where the trace buffer and
	/// the trace programs go, how tracepoints are inserted and which driver reads the data.
	/// </summary>
	public class EmbeddedSoftwareTracingSettings
	{
		public bool TraceWhileDebugging;
		public bool AutoStart;
		public WorkAreaPlacement WorkArea;
		/// <summary>
		/// Null keeps the trace programs in the work area.
		/// </summary>
		public AdditionalAreaPlacement StaticTracePrograms;
		public TracepointMechanismSettings TracepointMechanism;
		public string TracingDriverID;
		public XmlElement TracingDriverConfiguration;
		public bool SkipInitiallyDisabledTracepoints;
		/// <summary>
		/// 0 or less means no area for dynamically created trace programs.
		/// </summary>
		public int DynamicProgramAreaSize;

		public EmbeddedSoftwareTracingSettings ShallowClone() => (EmbeddedSoftwareTracingSettings)MemberwiseClone();

		[XmlInclude(typeof(WithinSpecificSymbol))]
		[XmlInclude(typeof(AtEndOfRAM))]
		[XmlInclude(typeof(AfterData))]
		public abstract class WorkAreaPlacement
		{
			/// <summary>
			/// The traced data is kept inside an existing buffer symbol of the program.
			/// </summary>
			public class WithinSpecificSymbol : WorkAreaPlacement
			{
				public string SymbolName;
			}

			/// <summary>
			/// The work area follows the end of the stack, at the end of RAM.
			/// </summary>
			public class AtEndOfRAM : WorkAreaPlacement
			{
				public string EndOfStackSymbol;
				public int WorkAreaSize;
			}

			/// <summary>
			/// The work area follows the last data section; the heap, which starts at the end
			/// symbol of that section, is moved past it.
			/// </summary>
			public class AfterData : WorkAreaPlacement
			{
				public string LastSectionName;
				public int WorkAreaSize;

				/// <summary>
				/// The linker-script symbol that marks the end of the section, e.g. "__bss_end__"
				/// for ".bss".
				/// </summary>
				[XmlIgnore]
				public string EndSymbolName => LastSectionName == null ? null : "__" + LastSectionName.TrimStart('.') + "_end__";
			}
		}

		[XmlInclude(typeof(SystemCalls))]
		public abstract class TracepointMechanismSettings
		{
			/// <summary>
			/// Tracepoints are SVC instructions with numbers from FirstSyscall to LastSyscall,
			/// dispatched through the interrupt vector table.
			/// </summary>
			public class SystemCalls : TracepointMechanismSettings
			{
				public int FirstSyscall;
				public int LastSyscall;
				public string InterruptVectorTableSymbol;
			}
		}
	}
}

using MeldeTia;

namespace CppEngine.BuildMessageParsers
{
	/// <summary>
	/// The regular expressions that the build message parsers match build log lines against, per
	/// tool. The group numbers that each parser reads are noted on the fields.
	/// </summary>
	public class CppRegularExpressionCollection
	{
		public BuildMessageRegexes BuildMessages = new BuildMessageRegexes();

		public class BuildMessageRegexes
		{
			public GCCRegexes GCC = new GCCRegexes();
			public LDRegexes LD = new LDRegexes();
			public ZalmeZa.Tools.CMakeRegexes CMake;
			public IARRegexes IAR = new IARRegexes();
			public KeilRegexes Keil = new KeilRegexes();
			public CXSTM8Regexes CXSTM8 = new CXSTM8Regexes();
			public LintRegexes Lint = new LintRegexes();
			public MbedRegexes Mbed = new MbedRegexes();
		}

		public class GCCRegexes
		{
			/// <summary>
			/// 1 file, 2 line, 3 column, 4 severity, 5 text.
			/// </summary>
			public SerializableRegex DetailedMessage;
			/// <summary>
			/// 2 file, 3 line, 4 column.
			/// </summary>
			public SerializableRegex InclusionMessage;
			/// <summary>
			/// 1 file, 2 line, 3 column, 4 kind of scope, 5 name.
			/// </summary>
			public SerializableRegex DisambiguationMessage;
			/// <summary>
			/// 1 file, 2 line, 3 column, 5 name.
			/// </summary>
			public SerializableRegex RequiredFromMessage;
			public SerializableRegex PossibleCodeQuote;
			public SerializableRegex CodeQuoteUnderline;
		}

		public class LDRegexes
		{
			/// <summary>
			/// 3 the text after the linker's name.
			/// </summary>
			public SerializableRegex LineWithLDPrefix;
			public SerializableRegex FallbackError;
			/// <summary>
			/// 1 file, 2 line, 3 column, 4 text.
			/// </summary>
			public SerializableRegex FallbackLocationRule;
			/// <summary>
			/// 1 file, 3 line, 4 column, 5 end of the location, 6 text.
			/// </summary>
			public SerializableRegex MessageWithLocation;
			/// <summary>
			/// As MessageWithLocation, after 1 the object file.
			/// </summary>
			public SerializableRegex MessageWithObjectFileLocation;
			/// <summary>
			/// 1 the message, 2 the location of the first definition.
			/// </summary>
			public SerializableRegex FirstDefinedHereMessage;
			/// <summary>
			/// 1 kind of scope, 2 name.
			/// </summary>
			public SerializableRegex DisambiguationMessage;
			public SerializableRegex Error;
			public SerializableRegex Warning;
		}

		public class IARRegexes
		{
			/// <summary>
			/// 1 file, 2 line, 3 severity, 4 message number, 5 text.
			/// </summary>
			public SerializableRegex CompilerMessage;
			/// <summary>
			/// 1 severity, 2 message number, 3 text.
			/// </summary>
			public SerializableRegex LinkerMessage;
			public SerializableRegex LinkerMessageContinuation;
			public SerializableRegex InstantiationStart;
			/// <summary>
			/// 1 name, 2 line, 3 file.
			/// </summary>
			public SerializableRegex InstantiationMessage;
			/// <summary>
			/// 1 name, 2 line.
			/// </summary>
			public SerializableRegex SameFileInstantiationMessage;
			/// <summary>
			/// The version line of the IAR compiler and linker (ConfigurationResult's toolchain probe):
			/// the version in group PrimaryIndex.
			/// </summary>
			public SerializableRegex IARToolProductVersion;
		}

		public class KeilRegexes
		{
			/// <summary>
			/// 1 file, 2 line, 3 severity, 4 message number, 5 text.
			/// </summary>
			public SerializableRegex CompilerMessage;
			/// <summary>
			/// 1 file, 2 line, 3 column, 4 severity, 5 message number, 6 text.
			/// </summary>
			public SerializableRegex CompilerMessageWithColumn;
			/// <summary>
			/// 1 severity, 2 message number, 3 text.
			/// </summary>
			public SerializableRegex LinkerMessage;
			/// <summary>
			/// The product line that the MDK-ARM compiler and linker print (ConfigurationResult's
			/// toolchain probe): the version in group PrimaryIndex, the linker's in group 2.
			/// </summary>
			public SerializableRegex MDKARMProductVersion;
			/// <summary>
			/// A line that marks the output as the MDK-ARM tool's where no product version is printed; the
			/// version is then reported as "Unknown" (ToolVersionProbe).
			/// </summary>
			public SerializableRegex MDKARMFallbackProductID;
			/// <summary>
			/// The version line of armclang --version: the version in group 2.
			/// </summary>
			public SerializableRegex ARMClangProductVersion;
		}

		public class CXSTM8Regexes
		{
			/// <summary>
			/// 1 severity, 2 tool, 3 file, 4 line, 5 column, 6 text.
			/// </summary>
			public SerializableRegex ToolMessage;
			/// <summary>
			/// The version line of the Cosmic compiler and linker (-vers): the version in group
			/// PrimaryIndex.
			/// </summary>
			public SerializableRegex CosmicToolVersion;
		}

		public class LintRegexes
		{
			/// <summary>
			/// 1 the module that the scope is for.
			/// </summary>
			public SerializableRegex StartOfScope;
			public SerializableRegex EndOfScope;
			public SerializableRegex Location;
			/// <summary>
			/// 1 severity, 2 message number, 3 text.
			/// </summary>
			public SerializableRegex Message;
		}

		public class MbedRegexes
		{
			/// <summary>
			/// 1 severity, 2 directory, 3 file name, 4 "line:column", 5 text.
			/// </summary>
			public SerializableRegex Message;
			/// <summary>
			/// 1 severity, 2 text.
			/// </summary>
			public SerializableRegex GenericMessage;
			/// <summary>
			/// 2 the file being compiled.
			/// </summary>
			public SerializableRegex FileScope;
			/// <summary>
			/// The mbed OS file that holds the version, relative to the mbed OS tree.
			/// </summary>
			public string VersionFile;
			/// <summary>
			/// 1 the major (or minor) version, on its line of the version file.
			/// </summary>
			public SerializableRegex MajorVersion;
			public SerializableRegex MinorVersion;
			/// <summary>
			/// The line that starts a test case of mbed's test list.
			/// </summary>
			public SerializableRegex TestCase;
			/// <summary>
			/// 1 the test case's name, on its line of the test list.
			/// </summary>
			public SerializableRegex TestCaseName;
			/// <summary>
			/// 1 the test case's directory (relative to where mbed ran), on its line of the test list.
			/// </summary>
			public SerializableRegex TestCasePath;
			/// <summary>
			/// The macro of the mbed configuration that holds the baud rate of the standard I/O serial port.
			/// </summary>
			public string StdioBaudRateMacro;
		}
	}
}

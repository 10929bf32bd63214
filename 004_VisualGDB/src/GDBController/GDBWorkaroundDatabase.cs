using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace GDBController
{
	/// <summary>
	/// Database of GDB commands/parsers used to query the status of running threads, processes and modules.
	/// 
	/// This class allows defining per-GDB version commands and regular expressions that should be used to query and parse the info from gdb.
	/// </summary>
	public class GDBWorkaroundDatabase
	{
		/// <summary>
		/// Compared with gdbVersion.d in Load when choosing a file.
		/// </summary>
		public bool IsLLDB;


		/// <summary>
		/// Lets XmlSerializer store a Regex as the pattern string in RegexString. The compiled
		/// Regex itself is never written out.
		/// </summary>
		public class RegexWrapper
		{
			[XmlIgnore]
			private Regex Regex;

			public string RegexString
			{
				get
				{
					return Regex?.ToString();
				}
				// The pattern compiles as soon as it is assigned, so an invalid pattern throws
				// during deserialization and Load skips that whole file.
				set
				{
					if (value == null)
						Regex = null;
					else
						Regex = new Regex(value);
				}
			}

			/// <summary>
			/// XmlSerializer needs a public parameterless constructor on every type it creates.
			/// </summary>
			public RegexWrapper() { }
			public RegexWrapper(string s)
			{
				RegexString = s;
			}

			/// <summary>
			/// Needs a pattern to have been set. With a null RegexString the Regex field is null
			/// and this call throws.
			/// </summary>
			public Match Match(string s)
			{
				return Regex.Match(s);
			}
		}

		/// <summary>
		/// Base of every reply template, so FindMatchingReplyTemplate can try any of them through
		/// RegularExpression.
		/// </summary>
		public class ReplyTemplate
		{
			public RegexWrapper RegularExpression;


			public ReplyTemplate() { }
		}

		/// <summary>
		/// List of regular expression and other formatting data used to find the symbol containing a given address
		/// </summary>
		public wFindSymbolByAddr FindSymbolByAddr = new wFindSymbolByAddr();
		public class wFindSymbolByAddr
		{
			public class fsbaSuccessfulReplyTemplate : ReplyTemplate
			{
				/// <summary>
				/// Index of the regex group that contains the symbol name.
				/// </summary>
				public int idxSymbolName;
				/// <summary>
				/// Index of the regex group that contains the beginning address of the symbol. Optional. Group -1 can be used if this parameter is not available.
				/// </summary>
				public int idxSymbolAddr;
				/// <summary>
				/// Index of the regex group that contains the offset of the requested address from the start of the symbol. Optional, but at least idxSymbolAddr or idxOffset must be specified.
				/// </summary>
				public int idxOffset;
			}

			/// <summary>
			/// gdb command format text with string.Format parameters {0:X}=original address, {1:X}=physical original address (may help in some cases with old gdb).
			/// </summary>
			public string CommandFormat;
			/// <summary>
			/// Given GDB reply, search for a known success message (like '0x401010 &lt;SomeFunction(int)+32&gt;'), detect the address, symbol and address offset.
			/// </summary>
			/// <param name="origAddr">Address that triggered the findsymbolbyaddr query.</param>
			/// <param name="reply">The raw response from GDB</param>
			/// <param name="offset">Output parameter that should receive the offset of the specified address from the start of the found symbol.</param>
			/// <returns>Symbol name without the address and offset. For example, "SomeFunction(int)".</returns>
			public string Parse(ulong origAddr, string reply, out ulong offset)
			{
				fsbaSuccessfulReplyTemplate rt;
				Match m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out rt);
				if (m == null)
				{
					offset = 0;
					return null;
				}
				// Group 0 is the whole match, so an index of 0 or below means the group is absent.
				// A usable offset group takes priority over the symbol address.
				if (rt.idxOffset <= 0)
				{
					if (rt.idxSymbolAddr > 0)
					{
						ulong symbolAddr;
						// The offset is derived from the symbol start. For example, origAddr
						// 0x401030 with a symbol group "0x401010" gives offset 0x20.
						ParseAddr(m.Groups[rt.idxSymbolAddr].ToString(), out symbolAddr);
						offset = origAddr - symbolAddr;
					}
					else
						offset = 0;
				}
				else
					ParseAddr(m.Groups[rt.idxOffset].ToString(), out offset);

				return m.Groups[rt.idxSymbolName].ToString();
			}

			/// <summary>
			/// List of possible templates for successful replies to the findsymbolbyaddr command (such as 'symbolname + 12345')
			/// </summary>
			public List<fsbaSuccessfulReplyTemplate> SuccessfulReplies = new List<fsbaSuccessfulReplyTemplate>();
		}

		/// <summary>
		/// List of regular expression and other formatting data used to get the address of a symbol
		/// </summary>
		public wGetSymbolAddr GetSymbolAddr = new wGetSymbolAddr();
		public class wGetSymbolAddr
		{

			public class gsaSuccessfulReplyTemplate : ReplyTemplate
			{
				/// <summary>
				/// Index of the regex group that contains the querried address.
				/// </summary>
				public int idxAddress;
			}

			/// <summary>
			/// Command that will be sent to GDB. Example 'info symbol &lt;{0}&gt;' where {0} will be replaced by the symbol name provided by the caller.
			/// </summary>
			public string CommandFormat;
			/// <summary>
			/// Given GDB reply, search for a known success message (like '0x401010 &lt;SomeFunction(int)&gt;'), detect the address.
			/// </summary>
			/// <param name="reply">The raw response from GDB</param>
			/// <param name="result">The parsed address</param>
			/// <returns>True on success, false if parsing failed.</returns>
			public bool Parse(string reply, out ulong result)
			{
				gsaSuccessfulReplyTemplate rt;
				Match m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out rt);
				if (m == null)
				{
					result = 0;
					return false;
				}
				return ParseAddr(m.Groups[rt.idxAddress].ToString(), out result);
			}

			/// <summary>
			/// List of possible templates for successful replies to the getsymboladdr command (with the address group)
			/// </summary>
			public List<gsaSuccessfulReplyTemplate> SuccessfulReplies = new List<gsaSuccessfulReplyTemplate>();
		}


		/// <summary>
		/// List of regular expression and other formatting data used to find the source line for a given address
		/// </summary>
		public wFindLineByAddr FindLineByAddr = new wFindLineByAddr();
		public class wFindLineByAddr
		{
			public class flbaSuccessfulReplyTemplate : ReplyTemplate
			{
				/// <summary>
				/// Index of the regex group that contains the path to the source file.
				/// </summary>
				public int idxFile;
				/// <summary>
				/// Index of the regex group that contains the line number.
				/// </summary>
				public int idxLine;
			}

			/// <summary>
			/// Command that will be sent to GDB. Example: 'info line *{0}', where {0} will be replaced by address in hex.
			/// </summary>
			public string CommandFormat;
			/// <summary>
			/// Given GDB reply, search for a known success message (like 'Line 123 of "Main.cpp"'), detect the file path and line number.
			/// </summary>
			/// <param name="reply">The raw response from GDB</param>
			/// <param name="file">Path to the source file.</param>
			/// <param name="line">Line number</param>
			/// <returns>True on success, false if parsing failed.</returns>
			public bool Parse(string reply, out string file, out int line)
			{
				flbaSuccessfulReplyTemplate rt;
				Match m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out rt);
				if (m == null)
				{
					file = null;
					line = 0;
					return false;
				}
				// file is assigned even when the line group fails to parse. In that case the
				// method returns false and line is 0.
				file = m.Groups[rt.idxFile].ToString();
				return int.TryParse(m.Groups[rt.idxLine].ToString(), out line);
			}

			/// <summary>
			/// List of possible templates for successful replies to the findlinebyaddr command
			/// </summary>
			public List<flbaSuccessfulReplyTemplate> SuccessfulReplies = new List<flbaSuccessfulReplyTemplate>();
		}


		/// <summary>
		/// List of regular expression and other formatting data used to get the address range of a source line
		/// </summary>
		public wGetLineAddr GetLineAddr = new wGetLineAddr();
		public class wGetLineAddr
		{
			public class glaSuccessfulReplyTemplate : ReplyTemplate
			{
				/// <summary>
				/// Index of the regex group that contains the address of the start of the line.
				/// </summary>
				public int idxAddress;
				/// <summary>
				/// Index of the regex group that contains the address of the end of the line. Set to -1 it it's not available.
				/// </summary>
				public int idxEndAddress;
			}

			/// <summary>
			/// Command that will be sent to GDB. Example: 'info line Main.cpp:123', where {1:s} will be replaced by the file name and {2:d} - the line number.
			/// {0} will be replaced by the address of the current thread/frame.
			/// </summary>
			public string CommandFormat;
			/// <summary>
			/// Given GDB reply, search for a known success message (like 'Line 123 starts at 0x1234'), detect the start and end line addresses.
			/// </summary>
			/// <param name="reply">The raw response from GDB</param>
			/// <param name="lineStart">Beginning of the line range</param>
			/// <param name="lineEnd">End of the line range (lineEnd is not included)</param>
			/// <returns>True on success, false if parsing failed.</returns>
			public bool Parse(string reply, out ulong lineStart, out ulong lineEnd)
			{
				glaSuccessfulReplyTemplate rt;
				Match m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out rt);
				// Both outputs start at 0, so a template with idxAddress or idxEndAddress at 0 or
				// below leaves that bound at 0 and still returns true.
				lineStart = lineEnd = 0;
				if (m == null)
					return false;

				if (rt.idxAddress > 0 && !ParseAddr(m.Groups[rt.idxAddress].ToString(), out lineStart))
					return false;
				if (rt.idxEndAddress > 0 && !ParseAddr(m.Groups[rt.idxEndAddress].ToString(), out lineEnd))
					return false;
				return true;
			}

			/// <summary>
			/// List of possible templates for successful replies to the getlineaddr command (with the address groups)
			/// </summary>
			public List<glaSuccessfulReplyTemplate> SuccessfulReplies = new List<glaSuccessfulReplyTemplate>();
		}

		/// <summary>
		/// List of regular expression and other formatting data used to list the loaded modules
		/// </summary>
		public wListModules ListModules = new wListModules();
		public class wListModules
		{
			public class wlmSuccessfulReplyTemplate : ReplyTemplate
			{
				/// <summary>
				/// Regex that detects all info lines in the text and checks that the first line is a success response.
				/// </summary>
				public RegexWrapper InfoLineRegex;
				/// <summary>
				/// Call ParseAddr to get the start address from this regex group (full address, not the memory file index). Set it to -1 if there is no address and use 0 as the base address then.
				/// </summary>
				public int idxStart;
				/// <summary>
				/// Call ParseAddr to get the end address, subtract it from the base address and use the difference as the module size. Set it to -1 to use the module size of 0.
				/// </summary>
				public int idxEnd;
				/// <summary>
				/// Index of the group with symbol flag. Set it to -1 to treat all modules as not having an associated symbol file.
				/// </summary>
				public int idxSymbolFlag;
				/// <summary>
				/// Regex which will be matched against the symbol flag group to determine if the symbol file has been loaded.
				/// </summary>
				public RegexWrapper SymbolFlagMeansYes;
				/// <summary>
				/// Index of the group with the full path to the module
				/// </summary>
				public int idxFullPath;
			}

			/// <summary>
			/// The command that should be sent to gdb in order to get the list of modules. 
			/// </summary>
			public string ListCommand;
			/// <summary>
			/// Given GDB reply, search for a template that matches it. Parse the module path, base address and size (may vary depending on the template)
			/// </summary>
			/// <param name="reply">The raw response to ListCommand, split into lines</param>
			/// <returns>Modules consisting of path, name, base address and size, or null if the reply is empty or no template matches its first line.</returns>
			public List<GdbDebugger.SharedLibrary2> Parse(string[] reply)
			{
				if (reply.Length < 1)
					return null;
				wlmSuccessfulReplyTemplate t;
				// Only the first line is matched against the templates. The winning template's
				// InfoLineRegex is then applied to every following line.
				Match m = FindMatchingReplyTemplate(reply[0], SuccessfulReplies, out t);
				if (m == null)
					return null;

				List<GdbDebugger.SharedLibrary2> result = new List<GdbDebugger.SharedLibrary2>();
				for (int i = 1; i < reply.Length; i++)
				{
					// Lines that don't match InfoLineRegex, or whose start or end address fails to
					// parse, are skipped without failing the whole list.
					m = t.InfoLineRegex.Match(reply[i]);
					if (m.Success)
					{
						GdbDebugger.SharedLibrary2 info = new GdbDebugger.SharedLibrary2();
						if (t.idxStart != -1 && !ParseAddr(m.Groups[t.idxStart].ToString(), out info.BaseAddress))
							continue;
						if (t.idxEnd != -1)
						{
							ulong endAddr;
							if (!ParseAddr(m.Groups[t.idxEnd].ToString(), out endAddr))
								continue;
							// For example, start "0x7f000000" and end "0x7f010000" give Size
							// 0x10000. With idxStart at -1 BaseAddress stays 0, so Size equals the
							// end address.
							info.Size = endAddr - info.BaseAddress;
						}
						// With idxSymbolFlag at -1 IsLoaded keeps its default value.
						if (t.idxSymbolFlag != -1)
							info.IsLoaded = t.SymbolFlagMeansYes.Match(m.Groups[t.idxSymbolFlag].ToString()).Success;
						info.Path = m.Groups[t.idxFullPath].ToString();

						// Both separators are checked so Windows and POSIX paths work:
						// "/usr/lib/libc.so.6" gives Name "libc.so.6". A path without separators
						// is used as is.
						int idx = info.Path.LastIndexOfAny(new char[] { '\\', '/' });
						if (idx == -1)
							info.Name = info.Path;
						else
							info.Name = info.Path.Substring(idx + 1);

						result.Add(info);
					}
				}

				return result;
			}

			/// <summary>
			/// List of possible templates for successful replies to the ListModules command
			/// </summary>
			public List<wlmSuccessfulReplyTemplate> SuccessfulReplies = new List<wlmSuccessfulReplyTemplate>();
		}

		/// <summary>
		/// Regex which should match versions of GDB/LLDB that will use this definition.
		/// </summary>
		public RegexWrapper VersionRegex = new RegexWrapper(@"^7\.");

		/// <summary>
		/// List of commands and parsing params used for returningthe list of frame properties such as caller address, frame base and saved registers.
		/// </summary>
		public wGetFrameInfo GetFrameInfo = new wGetFrameInfo();
		public class wGetFrameInfo
		{
			/// <summary>
			/// Command line to send to gdb. Format parameters {0:X}: address of the frame.
			/// </summary>
			public string CommandTemplate;
			/// <summary>
			/// Regex that matches the first group against the address of the frame base (ie address of start of the local variables of this stack frame).
			/// </summary>
			public RegexWrapper FrameBaseRegex;
			/// <summary>
			/// Regex that matches the first group against the address of the caller of this frame.
			/// </summary>
			public RegexWrapper CallerLocationRegex;
			/// <summary>
			/// Regex that matches the first group against the address of the start of the argument values on the stack (the caller may allocate storage for them after local variables).
			/// </summary>
			public RegexWrapper ArgListRegex;
			/// <summary>
			/// Regex that matches the first group against the address of the start of the local variables on the stack.
			/// </summary>
			public RegexWrapper LocalsRegex;
			/// <summary>
			/// Regex that matches the first group against the address of the previous frame.
			/// </summary>
			public RegexWrapper PreviousFrameRegex;
			/// <summary>
			/// Regex that matches the first group against the address of the start of the function in this frame.
			/// </summary>
			public RegexWrapper PcRegex;

			/// <summary>
			/// Regex that detects the first line that contains the list of saved registers.
			/// </summary>
			public RegexWrapper SavedRegistersStart;
			
			/// <summary>
			/// Regex that is applied to each SavedRegisterSeparator-separated chunk of the line that follows the line matched by SavedRegistersStart. 
			/// First group must contain the name of the register, second the address of the value in memory.
			/// </summary>
			public RegexWrapper SavedRegister;
			/// <summary>
			/// The char by which saved registers are separated in the string that matches SavedRegistersStart
			/// </summary>
			public char SavedRegisterSeparator;

			/// <summary>
			/// Regex which matches the reply in case it's an inlined frame.
			/// </summary>
			public RegexWrapper InlineFrameMessage;
			/// <summary>
			/// Regex detecting messages which means that the frame is the outermost stack frame.
			/// </summary>
			public RegexWrapper OutermostFrameMessage;


			/// <summary>
			/// Every line is tested against every regex, so when several lines match the same regex
			/// the last one wins. A regex left null in the XML is skipped, and values always come
			/// from group 1.
			/// </summary>
			public GdbSession.StackFrame2 Parse(IEnumerable<string> reply)
			{
				if (reply == null)
					return null;

				GdbSession.StackFrame2 result = new GdbSession.StackFrame2();
				List<GdbSession.SymbolLocation> regs = new List<GdbSession.SymbolLocation>();
				bool savedRegisterLinePassed = false;
				foreach (string r in reply)
				{
					Match m = FrameBaseRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.FrameAddress);

					// Fields are filled by the code as written: CallerLocationRegex sets Cfa,
					// ArgListRegex sets Ebp, LocalsRegex sets Esp, PreviousFrameRegex sets
					// ReturnAddress and PcRegex sets SymbolAddress.
					m = CallerLocationRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.Cfa);

					m = ArgListRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.Ebp);

					m = LocalsRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.Esp);

					m = PreviousFrameRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.ReturnAddress);

					m = PcRegex?.Match(r);
					if (m?.Success == true)
						ParseAddr(m.Groups[1].ToString(), out result.SymbolAddress);

					m = InlineFrameMessage?.Match(r);
					if (m?.Success == true)
						result.Flags |= GdbSession.FrameFlags.Inline;

					m = OutermostFrameMessage?.Match(r);
					if (m?.Success == true)
						result.Flags |= GdbSession.FrameFlags.Outermost;

					// The start line itself is not split, but every line after it is split by
					// SavedRegisterSeparator. A register whose address group fails to parse is
					// recorded at address 0.
					if (SavedRegistersStart?.Match(r)?.Success == true)
						savedRegisterLinePassed = true;
					else if (savedRegisterLinePassed)
					{
						foreach (string chunk in r.Split(new char[] {SavedRegisterSeparator}))
						{
							m = SavedRegister?.Match(chunk);
							if (m?.Success == true)
								regs.Add(new GdbSession.SymbolLocation() { Name2 = m.Groups[1].Value, Address = ParseAddr(m.Groups[2].Value).GetValueOrDefault() });
						}
					}
				}

				// FrameAddress is the only value required. The other fields stay 0 when their
				// regex is absent or unmatched.
				if (result.FrameAddress == 0)
					return null;	//Error parsing info from GDB, so consider thing broken

				// Arguments stays unset when no saved registers were found.
				if (regs.Count > 0)
					result.Arguments = regs.ToArray();

				return result;
			}
		}

		/// <summary>
		/// List of commands and parsing params used for returning the list of known signals.
		/// </summary>
		public wInfoSignals InfoSignals = new wInfoSignals();
		public class wInfoSignals
		{
			public class wisSignalLineTemplate : ReplyTemplate
			{
				/// <summary>
				/// Index of the regex group that contains the name of the signal.
				/// </summary>
				public int idxSignalName;
				/// <summary>
				/// Index of the regex group that contains the yah/nah flag specifying if this is a signal that should be treated as a runtime stop.
				/// </summary>
				public int idxStop;
				/// <summary>
				/// Index of the regex group that contains the yah/nah flag specifying if this is a signal that should be printed.
				/// </summary>
				public int idxPrint;
				/// <summary>
				/// Index of the regex group that contains the yah/nah flag specifying if this is a signal that should be passed to the debugged code by default.
				/// </summary>
				public int idxPass;
				/// <summary>
				/// Index of the regex group that contains the system-specific description of the signal.
				/// </summary>
				public int idxDescription;
				/// <summary>
				/// String that GDB uses to specify Yes values of the signal flags.
				/// </summary>
				public string ValueForYes;
				/// <summary>
				/// String that GDB uses to specify No values of the signal flags.
				/// </summary>
				public string ValueForNo;
			}

			/// <summary>
			/// The command that should be sent to gdb in order to get the list of signals.
			/// </summary>
			public string ListCommand;
			/// <summary>
			/// Given GDB reply, search for a template that matches it. Parse the signal parameters (may vary depending on the template)
			/// </summary>
			/// <param name="reply">The raw response for ListCommands</param>
			/// <returns>Array or result records, possibly empty.</returns>
			public GdbSession.SignalInfo[] Parse(IEnumerable<string> reply)
			{
				List<GdbSession.SignalInfo> result = new List<GdbSession.SignalInfo>();
				// Each line is tried against every template, so a line matching two templates
				// yields two records. Lines matching none are dropped.
				foreach (string s in reply)
					foreach (wisSignalLineTemplate t in SuccessfulReplies)
					{
						Match m = t.RegularExpression.Match(s);
						if (m.Success)
						{
							GdbSession.SignalInfo info = new GdbSession.SignalInfo();
							if (t.idxSignalName != -1)
								info.Name = m.Groups[t.idxSignalName].ToString();
							if (t.idxStop != -1)
								info.Stop = (m.Groups[t.idxStop].ToString() == t.ValueForYes);
							if (t.idxPrint != -1)
								info.Print = (m.Groups[t.idxPrint].ToString() == t.ValueForYes);
							if (t.idxPass != -1)
								info.Pass = (m.Groups[t.idxPass].ToString() == t.ValueForYes);
							if (t.idxDescription != -1)
								info.Description = m.Groups[t.idxDescription].ToString();
							result.Add(info);
						}
					}

				return result.ToArray();
			}

			/// <summary>
			/// List of possible templates for successful replies to the ListCommands command
			/// </summary>
			public List<wisSignalLineTemplate> SuccessfulReplies = new List<wisSignalLineTemplate>();
		}

		/// <summary>
		/// List of commands and parsing params used to create catchpoints for arbitrary signals.
		/// </summary>
		public wCreateCatchpoint CreateCatchpoint = new wCreateCatchpoint();
		public class wCreateCatchpoint
		{
			/// <summary>
			/// Catchpoint command format, with the first formatting parameter being the signal number.
			/// </summary>
			public string Command;
			/// <summary>
			/// Regex that should detect and parse the catchpoint number from the reply of this GDB command.
			/// </summary>
			public RegexWrapper ReplyTemplate;
			/// <summary>
			/// Index of the regex group that contains the catchpoint number.
			/// </summary>
			public int idxCatchpointNumber;
		}



		/// <summary>
		/// List of regular expression and other formatting data used to resolve typedefs
		/// </summary>
		public wResolveTypedef ResolveTypedef = new wResolveTypedef();
		public class wResolveTypedef
		{
			/// <summary>
			/// Command that will be sent to GDB. Example '{0}' where {0} will be replaced by the symbol name provided by the caller.
			/// </summary>
			public string Command;
			/// <summary>
			/// Regex that parses the reply of the command.
			/// </summary>
			public RegexWrapper ReplyTemplate;
		
			public int idxResultGroupNumber;
		}

		public wCompareSections CompareSections = new wCompareSections();
		public class wCompareSections
		{
			public string Command;
			public RegexWrapper SectionLineRegex;
			public int idxSectionName;
			public int idxStatus;
			public string MatchStatus;
			public string MismatchStatus;
		}

		public wQueryInferiors QueryInferiors = new wQueryInferiors();
		public class wQueryInferiors
		{
			public string Command;
			public RegexWrapper LineRegex;
			public int idxIsDefault;
			public int idxNumber;
			public int idxPID;
		}

		public wInfoSections InfoSections = new wInfoSections();
		public class wInfoSections
		{
			public string[] Commands;
			public RegexWrapper FileRegex;
			public RegexWrapper SectionRegex;
			public RegexWrapper FileNameRegex;
			public int idxFileType;
			public int idxFilePath;
			public int idxSectionAddress;
			public int idxSectionName;
		}

		//Returns whatever match succeeded first among templates from the list. Returns null and null in matchingTemplate if parsing wasn't successful.
		static Match FindMatchingReplyTemplate<_ReplyClass>(string reply, IEnumerable<_ReplyClass> templates, out _ReplyClass matchingTemplate) where _ReplyClass : ReplyTemplate
		{
			matchingTemplate = null;
			// Any exception, such as a template with no pattern, is reported the same as no match:
			// null result and null template.
			try
			{
				// The first template in list order that matches wins, so more specific patterns
				// must come before general ones.
				foreach (_ReplyClass t in templates)
				{
					Match m = t.RegularExpression.Match(reply);
					if (m.Success)
					{
						matchingTemplate = t;
						return m;
					}
				}

				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Parse a " 0xFFFF'FFFF'ADDR1234 < funcname +543>" string into address and trim the greater-than symbol.
		/// Can be used to parse GB-generated replies for group index that contains an address.
		/// </summary>
		public static ulong? ParseAddr(string str)
		{
			// Returns null instead of 0 on failure, so callers can tell an unparseable address
			// from address 0.
			ulong addr;
			if (ParseAddr(str, out addr))
				return addr;
			return null;
		}

		/// <summary>
		/// Parse a " 0xFFFF'FFFF'ADDR1234 < funcname +543>" string into address and trim the greater-than symbol.
		/// Can be used to parse GB-generated replies for group index that contains an address.
		/// </summary>
		public static bool ParseAddr(string str, out ulong addr)
		{
			if (str == null)
			{
				addr = 0;
				return false;
			}

			// Only the text before the first space is parsed, so "0x401010 <main+16>" is cut to
			// "0x401010".
			int idx = str.IndexOf(' ');
			if (idx != -1)
				str = str.Substring(0, idx);	//Trim anything after the whitespace (if any) as well to get rid of GDB's 'look! there is actually a symbol at this address' garbage

			// Hex needs a lowercase "0x" prefix and anything else parses as decimal, so "0x20" and
			// "32" both give 32.
			if (str.StartsWith("0x"))
				return ulong.TryParse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out addr);

			return ulong.TryParse(str, out addr);
		}


		/// <summary>
		/// Load the XML-serialized configuration matching the GDB version from the .gdbworkaround files in the given directory, or else from the embedded assembly resources. Returns null if neither is available.
		/// </summary>
		public static GDBWorkaroundDatabase Load(string directory, GdbVersion gdbVersion)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(GDBWorkaroundDatabase));

			//First, try external folder with .gdbworkaround files.
			try
			{
				// An error while listing the directory falls through to the embedded resources.
				if (Directory.Exists(directory))
				{
					// Files are tried in the order Directory.GetFiles returns them and the first
					// fitting one is used. A file that fails to open or deserialize is skipped.
					foreach (string fileName in Directory.GetFiles(directory, "*.gdbworkaround"))
					{
						try
						{
							using (FileStream fs = File.OpenRead(fileName))
							{
								GDBWorkaroundDatabase result = (GDBWorkaroundDatabase)serializer.Deserialize(fs);
								// A file must fit on both VersionRegex and IsLLDB. A file whose
								// XML omits VersionRegex keeps the constructor default "^7\.".
								if (result.VersionRegex.Match(gdbVersion.Version).Success && result.IsLLDB == gdbVersion.IsLldb)
									return result;
							}
						}
						catch { }
					}
				}
			}
			catch { }

			//Second, try embedded resources that come from the same .dll
			try
			{
				// The embedded resource is returned without checking VersionRegex, and only
				// gdbVersion.d picks between the two resource names. If the resource is missing or
				// fails to deserialize, Load returns null.
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(gdbVersion.IsLldb ? "GDBController.WorkaroundDatabase.lldb.gdbworkaround" : "GDBController.WorkaroundDatabase.default.gdbworkaround");
				if (stream != null)
					return (GDBWorkaroundDatabase)serializer.Deserialize(stream);
			}
			catch {}

			return null;
		}
	
	}
}

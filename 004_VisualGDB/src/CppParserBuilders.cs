/*
 * Turns compiler, linker and lint output lines into structured build messages for GCC-style, IAR,
 * Keil, CXSTM8 and lint formats. Each parser's Translate tests the first line against its regexes
 * and either returns a new session object or null. The caller then feeds lines one at a time to
 * that session's ReadSettings. Each call updates the session's BuildMessage, fills the
 * BuildMessageState passed by ref, and returns ParseResult2 flags marking a message start, a
 * possible continuation, completion or rejection. CreateHandle hands back the message built so
 * far. GCC sessions also keep include and context notes in a GccParseState that persists across
 * lines through the ref ParseState argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.BuildMessageParsers;
using MeldeTia;
using ZalmeZa.Parsing.BuildLog;

/// <summary>
/// Shared base for the format parsers: holds the regex set passed in and maps severity words to
/// message types.
/// </summary>
public class BuildMessageParserBase
{
	protected readonly CppRegularExpressionCollection.BuildMessageRegexes regexes;
	public BuildMessageParserBase(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) { regexes = buildMessageRegexes; }
	/// <summary>
	/// Matches case-insensitively, so "Fatal Error" and "fatal error" both give Error. Any
	/// unrecognised word also falls back to Error rather than failing.
	/// </summary>
	protected static ParsedBuildMessageType ParseMessageType(string s)
	{
		switch (s.ToLower())
		{
			case "error":
			case "fatal error":
			case "internal compiler error": return ParsedBuildMessageType.Error;
			case "warning": return ParsedBuildMessageType.Warning;
			case "note": return ParsedBuildMessageType.Note;
			default: return ParsedBuildMessageType.Error;
		}
	}
}

/// <summary>
/// Recognises single-line messages from the CXSTM8 toolchain.
/// </summary>
public class ToolMessageParser : BuildMessageParserBase, IPathTranslator
{
	public int Priority { get => 1000; }

	public ToolMessageParser(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	public IConfigReader Translate(string s, IBuildLogSource site)
	{
		// Tabs become spaces before matching, and ReadSettings does the same, so the regex sees
		// identical text in both places.
		s = s.Replace('\t', ' ');
		if (regexes.CXSTM8.ToolMessage.IsMatch(s)) return new ToolMessageSession(this);
		return null;
	}

	private class ToolMessageSession : IConfigReader
	{
		ToolMessageParser parent;
		BuildMessage msg;

		public ToolMessageSession(ToolMessageParser owner) { parent = owner; }
		public BuildMessage CreateHandle(bool partial)
		{
			return msg;
		}

		/// <summary>
		/// A blank line finishes the session. A matching line fills the whole message at once and
		/// returns Complete together with MessageStart. Any other line is rejected with Error.
		/// </summary>
		public ParseResult2 ReadSettings(string s, ref ParseState parseState, IPathResolver resolver, ref BuildMessageState status, out LogLineData result, out int linesToSkip)
		{
			linesToSkip = 0;
			s = s.Replace('\t', ' ');
			if (s.Trim() == "") { result = new LogLineData(s, BrushKind2.None, default(LogSource)); return ParseResult2.Complete; }
			RegexMatch m;
			if ((m = parent.regexes.CXSTM8.ToolMessage.Match(s)).Success)
			{
				// Only the exact lowercase "warning" gives Warning; anything else gets the enum's
				// default value.
				msg.Type = (m.Groups[1].Value == "warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				msg.Location = GccMessageParser.BuildLocation(m.Groups, resolver, 3);
				msg.Message = m.Groups[6].Value;
				status.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 1);
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete | ParseResult2.MessageStart;
			}
			result = default(LogLineData);
			return ParseResult2.Error;
		}
	}
}

/// <summary>
/// Handles GCC-style diagnostics plus their surrounding "included from", context and "required
/// from" lines.
/// </summary>
public class GccMessageParser : BuildMessageParserBase, IPathTranslator
{
	public int Priority { get => 1000; }
	public GccMessageParser(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	/// <summary>
	/// groups[loc] is the file path; the line and column are taken from loc+addOffset+1 and
	/// loc+addOffset+2 after trimming a leading ':'. Empty or unparsable groups leave 0, so the
	/// result is -1. Example: loc=1 with groups ":12" and ":5" gives line index 11 and column index
	/// 4; a missing column gives -1.
	/// </summary>
	public static LogSource BuildLocation(BasicRegexGroup[] groups, IPathResolver resolver, int loc, int addOffset = 0)
	{
		int ln = 0, col = 0;
		if (groups[loc + addOffset + 1].Length > 0) int.TryParse(groups[loc + addOffset + 1].Value.TrimStart(':'), out ln);
		if (groups[loc + addOffset + 2].Length > 0) int.TryParse(groups[loc + addOffset + 2].Value.TrimStart(':'), out col);
		return new LogSource(resolver.Locate(groups[loc].Value), groups[loc].Value, ln - 1, col - 1);
	}

	public IConfigReader Translate(string s, IBuildLogSource site)
	{
		// A session may start on a context line as well as on the diagnostic itself, because GCC
		// prints inclusion and "In function" lines before the message they belong to.
		if ((regexes.GCC.DetailedMessage.IsMatch(s) || regexes.GCC.InclusionMessage.IsMatch(s) || regexes.GCC.DisambiguationMessage.IsMatch(s)) )
			return new GccMessageSession(this);
		return null;
	}

	/// <summary>
	/// Kept in the ref ParseState so that context lines seen before a diagnostic are still
	/// available when the diagnostic line arrives. next records which kind of context line was
	/// matched last.
	/// </summary>
	private class GccParseState : ParseState
	{
		public enum GccContextKind { Idle, Inclusion, Disambiguation }
		GccContextKind next = GccContextKind.Idle;

		public GccContextKind MatchContext(GccMessageParser parent, IPathResolver resolver, string s, ref BuildMessageState state, out LogLineData result)
		{
			RegexMatch m;
			if ((m = parent.regexes.GCC.InclusionMessage.Match(s)).Success)
			{
				// Consecutive inclusion lines append to one list. The list is restarted, and any
				// context notes dropped, when the previous line was not an inclusion line.
				if (next != GccContextKind.Inclusion || collectLocators == null)
				{
					collectLocators = new List<LogSource>();
					CustomLocatorStackProvider = null;
				}
				var loc = BuildLocation(m.Groups, resolver, 2);
				collectLocators.Add(loc);
				state.Assign(ParsedBuildMessageType.Note, "included from here", loc);
				result = new LogLineData(s, BrushKind2.None, loc, m.Groups, 2, 2);
				next = GccContextKind.Inclusion;
				return next;
			}
			else if ((m = parent.regexes.GCC.DisambiguationMessage.Match(s)).Success)
			{
				// Context notes likewise accumulate only while consecutive disambiguation lines
				// keep arriving.
				if (next != GccContextKind.Disambiguation || CustomLocatorStackProvider == null) CustomLocatorStackProvider = new List<BuildNote>();
				var pos = BuildLocation(m.Groups, resolver, 1);
				var buildMessageLocatorInfo = new BuildNote { Location = pos, Context = m.Groups[4].Value, Name = m.Groups[5].Value, Kind = NoteKind.Context };
				CustomLocatorStackProvider.Add(buildMessageLocatorInfo);
				state.Assign(ParsedBuildMessageType.Note, "In " + buildMessageLocatorInfo.Context + " '" + buildMessageLocatorInfo.Name + "'", pos);
				result = new LogLineData(s, BrushKind2.None, pos, m.Groups[2]);
				next = GccContextKind.Disambiguation;
				return next;
			}
			// A non-context line sets next back to Idle, so the next context line of either kind
			// starts a fresh list.
			next = GccContextKind.Idle;
			result = default(LogLineData);
			return next;
		}
		/// <summary>
		/// Discards only the list belonging to the given kind, so a context line rejected mid-quote
		/// does not leak into the next message.
		/// </summary>
		public void ResetContext(GccContextKind kind)
		{
			if (kind == GccContextKind.Disambiguation) { CustomLocatorStackProvider = null; return; }
			if (kind == GccContextKind.Inclusion) { collectLocators = null; }
		}
	}

	/// <summary>
	/// expectedCodeQuote drives the line sequence. After a diagnostic or "required from" line it
	/// becomes Detailed. One code-quote line moves it to CodeQuote, and the underline line must
	/// follow. singleMessage tells whether that underline ends the message or just ends a "required
	/// from" note's quote.
	/// </summary>
	private class GccMessageSession : IConfigReader
	{
		public GccMessageSession(GccMessageParser owner) { parent = owner; }
		GccMessageParser parent;

		BuildMessage msg = new BuildMessage();

		enum GccSessionState { Idle, Detailed, CodeQuote, Underline }
		GccSessionState expectedCodeQuote = GccSessionState.Idle;
		bool singleMessage;
		/// <summary>
		/// Holds context and "required from" notes collected so far; CreateHandle attaches them
		/// only for partial handles.
		/// </summary>
		List<BuildNote> pendingRequiredFromLocations;

		public BuildMessage CreateHandle(bool partial)
		{
			if (partial) msg.RequiredFrom = pendingRequiredFromLocations?.ToArray();
			return msg;
		}

		public ParseResult2 ReadSettings(string s,
			ref ParseState LocatorParserFoundLocators,
			IPathResolver resolver, ref BuildMessageState status, out LogLineData result, out int linesToSkip)
		{
			// Replaces the caller's state with a GccParseState when it is null or of another type,
			// so the context lists survive between calls.
			GccParseState FromMultiLocationInfo = LocatorParserFoundLocators as GccParseState;
			if (FromMultiLocationInfo == null) LocatorParserFoundLocators = FromMultiLocationInfo = new GccParseState();

			linesToSkip = 0;
			// Quote handling runs only while a quote is expected and the line looks like quoted
			// code. Other lines fall through to the context and message checks below.
			if (expectedCodeQuote != GccSessionState.Idle && parent.regexes.GCC.PossibleCodeQuote.IsMatch(s))
			{
				switch (expectedCodeQuote)
				{
					case GccSessionState.Detailed:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							expectedCodeQuote = GccSessionState.CodeQuote;
							return ParseResult2.AcceptedButPossibleContinuation;
						}
					case GccSessionState.CodeQuote:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							if (parent.regexes.GCC.CodeQuoteUnderline.IsMatch(s))
							{
								// After a diagnostic's underline the message is complete. After a
								// "required from" note's underline the state returns to Idle so
								// the diagnostic that follows can be accepted.
								if (singleMessage)
									return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete;
								expectedCodeQuote = GccSessionState.Idle;
								return ParseResult2.AcceptedButPossibleContinuation;
							}
							else
							{
								// A second quote line that is not an underline rejects the session
								// and asks for one line to be skipped.
								linesToSkip = 1;
								return ParseResult2.Error;
							}
						}
				}
			}

			var status2 = FromMultiLocationInfo.MatchContext(parent, resolver, s, ref status, out result);
			if (status2 != GccParseState.GccContextKind.Idle)
			{
				// A context line arriving while a quote is still expected does not belong to this
				// message. The list it just started is dropped and the line is rejected.
				if (expectedCodeQuote != GccSessionState.Idle)
				{
					FromMultiLocationInfo.ResetContext(status2);
					result = default(LogLineData);
					return ParseResult2.Error;
				}

				return ParseResult2.AcceptedButPossibleContinuation;
			}

			RegexMatch m;
			if ((m = parent.regexes.GCC.DetailedMessage.Match(s)).Success)
			{
				// A second diagnostic before the pending quote is seen ends this session.
				if (expectedCodeQuote != GccSessionState.Idle) { result = default(LogLineData); return ParseResult2.Error; }

				msg.Type = ParseMessageType(m.Groups[4].Value);
				msg.Location = BuildLocation(m.Groups, resolver, 1);
				msg.Message = m.Groups[5].Value;
				msg.PresentationOptions = MessageFlags.WrapMessage;
				// Notes are flagged as continuation parents in addition to message wrapping.
				if (msg.Type == ParsedBuildMessageType.Note) msg.PresentationOptions |= MessageFlags.ContinuationParent;
				msg.IncludedFrom = FromMultiLocationInfo.collectLocators?.ToArray();
				// Context notes gathered before this diagnostic go in front of any "required from"
				// notes already pending, otherwise they become the pending list.
				if (pendingRequiredFromLocations != null && FromMultiLocationInfo.CustomLocatorStackProvider != null)
					pendingRequiredFromLocations.InsertRange(0, FromMultiLocationInfo.CustomLocatorStackProvider);
				else pendingRequiredFromLocations = FromMultiLocationInfo.CustomLocatorStackProvider?.ToList();

				// A trailing bracketed tag becomes the category: "unused variable 'x'
				// [-Wunused-variable]" gives category "-Wunused-variable" and description "unused
				// variable 'x'". Length - bracket - 2 leaves out both brackets.
				if (msg.Message.EndsWith("]"))
				{
					var bracket = msg.Message.LastIndexOf('[');
					if (bracket != -1)
					{
						msg.SourceSpecificIDCategory = msg.Message.Substring(bracket + 1, msg.Message.Length - bracket - 2);
						msg.Message = msg.Message.Substring(0, bracket);
					}
				}
				// Trimming also removes the space left before a stripped bracket tag.
				msg.Message = msg.Message.Trim();
				expectedCodeQuote = GccSessionState.Detailed;
				singleMessage = true;
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 2);
				status.AssignFrom(msg);
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.MessageStart;
			}
			else if ((m = parent.regexes.GCC.RequiredFromMessage.Match(s)).Success)
			{
				// A "required from" note is stored rather than emitted as its own message.
				// singleMessage is cleared so that its code quote does not complete the session.
				// This branch does not check expectedCodeQuote.
				if (pendingRequiredFromLocations == null) pendingRequiredFromLocations = new List<BuildNote>();
				var pos = BuildLocation(m.Groups, resolver, 1);
				var buildMessageLocatorInfo = new BuildNote { Location = pos, Name = m.Groups[5].Value, Kind = NoteKind.RequiredFrom };
				pendingRequiredFromLocations.Add(buildMessageLocatorInfo);
				expectedCodeQuote = GccSessionState.Detailed;
				singleMessage = false;
				status.Assign(ParsedBuildMessageType.Note, "required from '" + buildMessageLocatorInfo.Name + "'", pos);
				result = new LogLineData(s, BrushKind2.None, pos, m.Groups, 1, 2);
				return ParseResult2.AcceptedButPossibleContinuation;
			}
			result = default(LogLineData);
			return ParseResult2.Error;
		}
	}
}

/// <summary>
/// Handles IAR compiler and linker output.
/// </summary>
public class IarMessageParser : BuildMessageParserBase, IPathTranslator
{
	public int Priority { get => 1000; }
	public IarMessageParser(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	/// <summary>
	/// Linker lines are tested first. A bare code-quote line also opens a compiler session, because
	/// IAR prints the quoted source before the diagnostic.
	/// </summary>
	public IConfigReader Translate(string s, IBuildLogSource site)
	{
		s = s.Replace('\t', ' ');
		if (regexes.IAR.LinkerMessage.IsMatch(s))
			return new IarLinkerSession(this);
		if (regexes.IAR.CompilerMessage.IsMatch(s) || regexes.GCC.PossibleCodeQuote.IsMatch(s))
			return new IarCompilerSession(this);
		return null;
	}

	/// <summary>
	/// Line order is: an optional quote line, its underline, the diagnostic, continuation text, and
	/// optionally an instantiation note spanning several lines. A blank line or a recognised
	/// instantiation note completes it.
	/// </summary>
	private class IarCompilerSession : IConfigReader
	{
		IarMessageParser parent;
		BuildMessage msg = new BuildMessage();
		BuildNote pendingRequiredFromInformation;

		enum IarQuoteState { Idle, CodeQuote, Underline }
		IarQuoteState expectedCodeQuote = IarQuoteState.Idle;

		public IarCompilerSession(IarMessageParser owner) { parent = owner; }
		public BuildMessage CreateHandle(bool partial)
		{
			if (partial && pendingRequiredFromInformation.Location.bValid)
				msg.RequiredFrom = new[] { default(BuildNote), pendingRequiredFromInformation };
			return msg;
		}

		public ParseResult2 ReadSettings(string s, ref ParseState parseState, IPathResolver resolver, ref BuildMessageState state, out LogLineData result, out int linesToSkip)
		{
			linesToSkip = 0;
			s = s.Replace('\t', ' ');

			// Once the underline has been seen (Underline state), quote matching is skipped for
			// good. Later lines that happen to look like code are then treated as message text.
			if (expectedCodeQuote != IarQuoteState.Underline && parent.regexes.GCC.PossibleCodeQuote.IsMatch(s))
			{
				switch (expectedCodeQuote)
				{
					case IarQuoteState.Idle:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							expectedCodeQuote = IarQuoteState.CodeQuote;
							return ParseResult2.AcceptedButPossibleContinuation;
						}
					case IarQuoteState.CodeQuote:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							if (parent.regexes.GCC.CodeQuoteUnderline.IsMatch(s))
							{
								expectedCodeQuote = IarQuoteState.Underline;
								return ParseResult2.AcceptedButPossibleContinuation;
							}
							else
							{
								linesToSkip = 1;
								return ParseResult2.Error;
							}
						}
				}
			}

			var txt = s.Trim();
			// A blank line ends the message.
			if (txt == "") { result = new LogLineData(s, BrushKind2.None, default(LogSource)); return ParseResult2.Complete; }
			// While an instantiation note is open, every following line is appended to it and the
			// note is re-parsed each time until it matches.
			if (overrideText != null)
			{
				overrideText += " " + txt;
				result = new LogLineData(s, BrushKind2.None, default(LogSource));
				return HandleInstantiation(resolver);
			}
			RegexMatch m;
			// After the diagnostic line, each non-blank line either starts an instantiation note
			// or is appended to the message with a space.
			if (msg.Message != null)
			{
				if ((m = parent.regexes.IAR.InstantiationStart.Match(txt)).Success)
				{
					result = new LogLineData(s, BrushKind2.None, default(LogSource));
					overrideText = txt;
					return HandleInstantiation(resolver);
				}

				result = new LogLineData(s, msg.Brush, default(LogSource));
				msg.Message += " " + txt;
				return ParseResult2.AcceptedButPossibleContinuation;
			}

			if ((m = parent.regexes.IAR.CompilerMessage.Match(s)).Success)
			{
				// A quote line left without its underline is skipped, and the quote state is
				// reset.
				if (expectedCodeQuote == IarQuoteState.CodeQuote)
				{
					linesToSkip = 1;
					expectedCodeQuote = IarQuoteState.Idle;
				}
				msg.Type = (m.Groups[3].Value == "Warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				// IAR gives only a line number, so the column is 0 and the line is made
				// zero-based: 42 becomes 41.
				msg.Location = new LogSource(resolver.Locate(m.Groups[1].Value), m.Groups[1].Value, int.Parse(m.Groups[2].Value) - 1, 0);
				msg.SourceSpecificIDPrefix = m.Groups[4].Value.TrimEnd(':');
				msg.Message = m.Groups[5].Value;
				state.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 1);
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.MessageStart;
			}

			result = default(LogLineData);
			return ParseResult2.Error;

		}
		string overrideText;
		/// <summary>
		/// Tries the full form naming a file first, then the same-file form. Until one matches, the
		/// session stays open for more lines.
		/// </summary>
		ParseResult2 HandleInstantiation(IPathResolver resolver)
		{
			RegexMatch m;
			if ((m = parent.regexes.IAR.InstantiationMessage.Match(overrideText ?? "")).Success)
			{
				pendingRequiredFromInformation = new BuildNote { Name = m.Groups[1].Value, Kind = NoteKind.RequiredFrom, Location = new LogSource(resolver.Locate(m.Groups[3].Value), m.Groups[3].Value, int.Parse(m.Groups[2].Value) - 1, 0) };
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete;
			}
			else if ((m = parent.regexes.IAR.SameFileInstantiationMessage.Match(overrideText ?? "")).Success)
			{
				// The same-file form reuses the diagnostic's own file and only changes the line.
				pendingRequiredFromInformation = new BuildNote { Name = m.Groups[1].Value, Kind = NoteKind.RequiredFrom, Location = new LogSource(msg.Location.sFile, msg.Location.file, int.Parse(m.Groups[2].Value) - 1, 0) };
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete;
			}

			return ParseResult2.AcceptedButPossibleContinuation;
		}
	}

	/// <summary>
	/// The first line must match the linker pattern. Afterwards only lines matching the
	/// continuation pattern are appended; anything else rejects the line. Linker messages carry no
	/// source location.
	/// </summary>
	private class IarLinkerSession : IConfigReader
	{
		IarMessageParser parent; BuildMessage msg = new BuildMessage();
		public IarLinkerSession(IarMessageParser owner) { parent = owner; }
		public BuildMessage CreateHandle(bool partial)
		{
			return msg;
		}

		public ParseResult2 ReadSettings(string s,
			ref ParseState LocatorParserFoundLocators, IPathResolver resolver, ref BuildMessageState state,
			out LogLineData result, out int linesToSkip)
		{
			var m = parent.regexes.IAR.LinkerMessage.Match(s);

			linesToSkip = 0;
			// The match computed above is only used when no message has been started yet.
			if (msg.Message != null)
			{
				if (parent.regexes.IAR.LinkerMessageContinuation.IsMatch(s))
				{
					msg.Message += " " + s.Trim();
					result = new LogLineData(s, msg.Brush, default(LogSource));
					return ParseResult2.AcceptedButPossibleContinuation;
				}

				result = new LogLineData(s, BrushKind2.None, default(LogSource));
				return ParseResult2.Error;
			}

			if (m.Success)
			{
				msg.Type = (m.Groups[1].Value == "Warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				msg.SourceSpecificIDPrefix = m.Groups[2].Value;
				msg.Message = m.Groups[3].Value;
				result = new LogLineData(s, msg.Brush, default(LogSource));
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.MessageStart;
			}

			result = new LogLineData(s, BrushKind2.None, default(LogSource));
			return ParseResult2.Error;
		}
	}
}

/// <summary>
/// Handles Keil compiler and linker messages.
/// </summary>
public class KeilMessageParser : BuildMessageParserBase, IPathTranslator
{
	public int Priority { get => 1000; }
	public KeilMessageParser(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	public IConfigReader Translate(string s, IBuildLogSource site)
	{
		if (regexes.Keil.CompilerMessage.IsMatch(s) || regexes.Keil.CompilerMessageWithColumn.IsMatch(s) || regexes.Keil.LinkerMessage.IsMatch(s))
			return new KeilMessageSession(this);
		return null;
	}

	private class KeilMessageSession : IConfigReader
	{
		KeilMessageParser parent;
		enum KeilQuoteState { Idle, Reported, CodeQuote }
		KeilQuoteState expectedCodeQuote = KeilQuoteState.Idle;

		BuildMessage msg = new BuildMessage();
		public KeilMessageSession(KeilMessageParser owner) { parent = owner; }
		public BuildMessage CreateHandle(bool partial)
		{
			return msg;
		}

		/// <summary>
		/// After a compiler message, one code-quote line is accepted, and then an underline
		/// completes the message. A second quote line without an underline is rejected with one
		/// line skipped. Linker messages complete immediately.
		/// </summary>
		public ParseResult2 ReadSettings(string s, ref ParseState parseState, IPathResolver resolver, ref BuildMessageState state, out LogLineData result, out int linesToSkip)
		{
			linesToSkip = 0;
			s = s.Replace('\t', ' ');
			if (expectedCodeQuote != KeilQuoteState.Idle && parent.regexes.GCC.PossibleCodeQuote.IsMatch(s))
			{
				switch (expectedCodeQuote)
				{
					case KeilQuoteState.Reported:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							expectedCodeQuote = KeilQuoteState.CodeQuote;
							return ParseResult2.AcceptedButPossibleContinuation;
						}
					case KeilQuoteState.CodeQuote:
						{
							result = new LogLineData(s, BrushKind2.None, default(LogSource));
							if (parent.regexes.GCC.CodeQuoteUnderline.IsMatch(s))
							{
								return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete;
							}
							else
							{
								linesToSkip = 1;
								return ParseResult2.Error;
							}
						}
				}
			}

			RegexMatch m;
			// The form without a column is tried first, so a line matching both patterns is parsed
			// with column 0.
			if ((m = parent.regexes.Keil.CompilerMessage.Match(s)).Success)
			{
				msg.Type = (m.Groups[3].Value == "Warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				msg.Location = new LogSource(resolver.Locate(m.Groups[1].Value), m.Groups[1].Value, int.Parse(m.Groups[2].Value) - 1, 0);
				msg.SourceSpecificIDPrefix = m.Groups[4].Value.TrimEnd(':');
				msg.Message = m.Groups[5].Value;
				state.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 1);
				expectedCodeQuote = KeilQuoteState.Reported;
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.MessageStart;
			}

			if ((m = parent.regexes.Keil.CompilerMessageWithColumn.Match(s)).Success)
			{
				msg.Type = (m.Groups[4].Value == "Warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				// Line and column are both made zero-based: (12, 5) becomes (11, 4).
				msg.Location = new LogSource(resolver.Locate(m.Groups[1].Value), m.Groups[1].Value, int.Parse(m.Groups[2].Value) - 1, int.Parse(m.Groups[3].Value) - 1);
				msg.SourceSpecificIDPrefix = m.Groups[5].Value.TrimEnd(':');
				msg.Message = m.Groups[6].Value;
				state.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 1);
				expectedCodeQuote = KeilQuoteState.Reported;
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.MessageStart;
			}
			else if ((m = parent.regexes.Keil.LinkerMessage.Match(s)).Success)
			{
				// Linker messages complete on their first line, and the code here assigns no
				// location.
				msg.Type = (m.Groups[1].Value == "Warning") ? ParsedBuildMessageType.Warning : default(ParsedBuildMessageType);
				msg.SourceSpecificIDPrefix = m.Groups[2].Value.TrimEnd(':');
				msg.Message = m.Groups[3].Value;
				state.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, msg.Location, m.Groups, 1, 1);
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete | ParseResult2.MessageStart;
			}
			result = default(LogLineData);
			return ParseResult2.Error;
		}
	}
}
/// <summary>
/// Handles lint output that is reported inside a scope block.
/// </summary>
public class LintMessageParser : BuildMessageParserBase, IPathTranslator
{
	public int Priority { get => 1000; }
	public LintMessageParser(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	public IConfigReader Translate(string s, IBuildLogSource site)
	{
		// Only opens a session when the line source is a scope-marker state.
		if (!(site is ScopeMarkerParser.ScopeState)) return null;
		if (regexes.Lint.Location.IsMatch(s)) return new LintMessageSession(this);
		return null;
	}

	private class LintMessageSession : IConfigReader
	{
		LintMessageParser parent;
		BuildMessage msg = new BuildMessage();

		public LintMessageSession(LintMessageParser owner)
		{
			parent = owner;
		}

		public BuildMessage CreateHandle(bool partial)
		{
			return msg;
		}

		/// <summary>
		/// Lines that do not match the message pattern are still accepted, so location lines are
		/// absorbed until a message line completes the session.
		/// </summary>
		public ParseResult2 ReadSettings(string s, ref ParseState locParserState, IPathResolver resolver, ref BuildMessageState state, out LogLineData result, out int linesToSkip)
		{
			result = new LogLineData(s, BrushKind2.None, default(LogSource));
			linesToSkip = 0;

			var m = parent.regexes.Lint.Message.Match(s);
			if (m.Success)
			{
				// Any severity other than "error" or "warning" becomes a Note.
				switch (m.Groups[1].Value)
				{
					case "error": msg.Type = ParsedBuildMessageType.Error; break;
					case "warning": msg.Type = ParsedBuildMessageType.Warning; break;
					default: msg.Type = ParsedBuildMessageType.Note; break;
				}

				msg.SourceSpecificIDPrefix = m.Groups[2].Value.TrimEnd(':');
				msg.Message = m.Groups[3].Value;
				state.AssignFrom(msg);
				result = new LogLineData(s, msg.Brush, default(LogSource));
				return ParseResult2.AcceptedButPossibleContinuation | ParseResult2.Complete;
			}
			return ParseResult2.AcceptedButPossibleContinuation;
		}
	}
}

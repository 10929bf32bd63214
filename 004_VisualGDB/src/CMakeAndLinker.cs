/*
 * Recognizes CMake and linker diagnostics in build log lines and turns them into BuildMessage
 * records. Each factory's Translate tests a line against its regexes and returns either null or a
 * new reader for that one message. The caller then passes that line and the following lines to the
 * reader's ReadSettings, and collects the result through CreateHandle. Readers keep per-message
 * state in fields, so each message needs its own instance. The CMake reader is a state machine for
 * header, text, call-stack and ended states; the linker reader parses locations, disambiguation
 * context and first-definition pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CppEngine.BuildMessageParsers;
using ZalmeZa.Parsing.BuildLog;

public class CMakeParserFactory : BuildMessageParserBase, IPathTranslator
	{
	public CMakeParserFactory(CppRegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes) {}
	public int Priority { get { return 100; }}

	public IConfigReader Translate(string line, IBuildLogSource source)
		{
		// Message and GenericMessage are checked before SeeAlso, so a line matching both kinds
		// gets the message reader.
		if (regexes.CMake.Message.IsMatch(line) || regexes.CMake.GenericMessage.IsMatch(line))
			return new CMakeMessageParser(this);
		if (regexes.CMake.SeeAlso.IsMatch(line))
			return new CMakeSeeAlsoParser(this);
		return null;
		}

	/// <summary>
	/// Walks through Initial, Message, CallStack and Ended states as lines arrive, building Ret,
	/// SavedMessage and CallStack for CreateHandle.
	/// </summary>
	private class CMakeMessageParser : IConfigReader
		{
		CMakeParserFactory Parent;
		MessageState State;
		BuildMessage Ret;
		List<BuildNote> CallStack;
		string SavedMessage;

		public CMakeMessageParser(CMakeParserFactory parent)
			{
			Parent = parent;
			}

		public BuildMessage CreateHandle(bool isInterrupted)
			{
			// SavedMessage stays null when a located header had no text lines after it, and the
			// placeholder text is used instead.
			Ret.Message = SavedMessage ?? "Unspecified CMake Error. Use 'Go to Build Log' command to investigate.";
			if (isInterrupted)
				Ret.CallStack = CallStack != null ? CallStack.ToArray() : null;
			return Ret;
			}

		public ParseResult2 ReadSettings(string line, ref ParseState parseState, IPathResolver operation, ref BuildMessageState messageState, out LogLineData marker, out int lengthOfTheKnownToBeGoodPrefix)
			{
			lengthOfTheKnownToBeGoodPrefix = 0;
			// Default marker with an empty location, replaced only on branches that find a
			// location.
			marker = new LogLineData(line, BrushKind2.None, new LogSource());
			RegexMatch m;
			switch (State)
				{
				case MessageState.Initial:
					m = Parent.regexes.CMake.Message.Match(line);
					if (m.Success)
						{
						// Only the exact group text "Warning" gives a warning; any other captured
						// kind becomes an error.
						Ret.Type = m.Groups[1].Value == "Warning"	? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
						// The log's 1-based line number becomes 0-based, so "12" is stored as 11;
						// int.Parse throws if the group is not numeric.
						Ret.Location = new LogSource(operation.Locate(m.Groups[3].Value), m.Groups[3].Value, int.Parse(m.Groups[4].Value) - 1, 0);
						// Only the ends are trimmed, so " (add_executable) " becomes
						// "add_executable".
						Ret.CompilerToolName = m.Groups[5].Value.Trim(new[] { ' ', '(', ')' });
						marker = new LogLineData(line, Ret.Brush, Ret.Location, m.Groups, 3, 1);
						State = MessageState.Message;
						return ParseResult2.ContinueWithoutInterruption | ParseResult2.InterruptedAfterThisLine;
						}

					// This header form carries its text in group 3 and has no file location.
					m = Parent.regexes.CMake.GenericMessage.Match(line);
					if (m.Success)
						{
						Ret.Type = m.Groups[1].Value == "Warning" ? ParsedBuildMessageType.Warning : ParsedBuildMessageType.Error;
						SavedMessage = m.Groups[3].Value;
						marker = new LogLineData(line, Ret.Brush, new LogSource());
						State = MessageState.Message;
						return ParseResult2.ContinueWithoutInterruption | ParseResult2.InterruptedAfterThisLine;
						}

					return ParseResult2.DiscardTheLine;
				case MessageState.Message:
					m = Parent.regexes.CMake.MessageLine.Match(line);
					if (m.Success)
						{
						// Each text line is trimmed and joined with one space, so "a" then "  b "
						// gives "a b".
						if (SavedMessage == null)
							SavedMessage = line.Trim();
						else
							SavedMessage = SavedMessage + " " + line.Trim();
						marker = new LogLineData(line, Ret.Brush, new LogSource());
						return ParseResult2.ContinueWithoutInterruption;
						}

					if (Parent.regexes.CMake.CallStackStart.IsMatch(line))
						{
						State = MessageState.CallStack;
						return ParseResult2.ContinueWithoutInterruption;
						}

					// A blank line only ends the message for now; the Ended state can still resume
					// it.
					if (line.Trim() == "")
						{
						State = MessageState.Ended;
						return ParseResult2.ContinueWithoutInterruption;
						}

					return ParseResult2.DiscardTheLine;
				case MessageState.Ended:
					// goto case runs the Message-state handling on this same line, so it is
					// appended or starts a call stack.
					if (Parent.regexes.CMake.MessageLine.IsMatch(line) || Parent.regexes.CMake.CallStackStart.IsMatch(line))
						{
						State = MessageState.Message;
						goto case MessageState.Message;
						}
					// Only this discard path in the reader reports a nonzero known-good prefix
					// length.
					lengthOfTheKnownToBeGoodPrefix = 1;
					return ParseResult2.DiscardTheLine;
				case MessageState.CallStack:
					// Group 1 is the file, group 2 the 1-based line (stored 0-based), group 3 the
					// name stripped of parentheses and spaces; the list is created on the first
					// entry.
					m = Parent.regexes.CMake.CallStackEntry.Match(line);
					if (m.Success)
						{
						if (CallStack == null)
							CallStack = new List<BuildNote>();
						BuildNote item = new BuildNote { Name = m.Groups[3].Value.Trim(new[] {'(', ')', ' '}) };
						item.Location = new LogSource(operation.Locate(m.Groups[1].Value), m.Groups[1].Value, int.Parse(m.Groups[2].Value) - 1, 0);
						marker = new LogLineData(line, BrushKind2.None, item.Location, m.Groups, 1, 1);
						CallStack.Add(item);
						return ParseResult2.ContinueWithoutInterruption;
						}
					// A non-entry line is discarded but the state stays CallStack, so later
					// entries still append.
					return ParseResult2.DiscardTheLine;
				default: return ParseResult2.DiscardTheLine;
				}
			}
		private enum MessageState { Initial, Message, CallStack, Ended };
		}
	
	private class CMakeSeeAlsoParser : IConfigReader
		{
		CMakeParserFactory Parent;
		BuildMessage pbm;
		public CMakeSeeAlsoParser(CMakeParserFactory parent)
			{
			Parent = parent;
			}
		public BuildMessage CreateHandle(bool isInterrupted)
			{ return pbm; }
		public ParseResult2 ReadSettings(string line, ref ParseState parseState, IPathResolver operation, ref BuildMessageState messageState, out LogLineData marker, out int lengthOfTheKnownToBeGoodPrefix)
			{
			RegexMatch m = Parent.regexes.CMake.SeeAlso.Match(line);
			lengthOfTheKnownToBeGoodPrefix = 0;
			if (!m.Success)
				{
				marker = new LogLineData(line, BrushKind2.None, new LogSource());
				return ParseResult2.DiscardTheLine;
				}
			pbm = new BuildMessage() {Location = new LogSource(operation.Locate(m.Groups[1].Value), m.Groups[1].Value, 0, 0), Message = "See CMake Log for more details", Type = ParsedBuildMessageType.Note};
			marker = new LogLineData(line, BrushKind2.None, pbm.Location, m.Groups[1]);
			return ParseResult2.ContinueWithoutInterruption | ParseResult2.PerformInterruptingOperationsAfter | ParseResult2.InterruptedAfterThisLine;
			}
		}
	}


public class LinkerParserFactory : BuildMessageParserBase, IPathTranslator
	{
	public LinkerParserFactory(CppRegularExpressionCollection.BuildMessageRegexes regexes) : base(regexes)
		{
		}
	public int Priority { get { return 1000; } }

	public IConfigReader Translate(string line, IBuildLogSource source)
		{
		// The successful prefix match is handed to the reader so it need not match the first line
		// again.
		RegexMatch m = regexes.LD.LineWithLDPrefix.Match(line);
		if (m.Success)
			return new LinkerMessageParser(this, line, m);
		m = regexes.LD.FallbackError.Match(line);
		if (m.Success)
			return new LinkerFallbackParser(this);
		return null;
		}

	private class LinkerMessageParser : IConfigReader
		{
		LinkerParserFactory Parent;
		string OriginalLine;
		RegexMatch MatchAfterLDLine;
		bool IsInsideMessage;
		BuildMessage Ret;
		List<BuildNote> CallStack;
		public LinkerMessageParser(LinkerParserFactory parent, string line, RegexMatch initialMatch)
			{
			Parent = parent;
			OriginalLine = line;
			MatchAfterLDLine = initialMatch;
			}

		public BuildMessage CreateHandle(bool isInterrupted)
			{
			if (isInterrupted)
				Ret.CallStack = CallStack != null ? CallStack.ToArray() : null;
			return Ret;
			}
		/// <summary>
		/// Tries MessageWithLocation and then MessageWithObjectFileLocation, whose groups sit one
		/// position later (index 1). The link length runs from the start of group index+1 to the
		/// end of group index+5; for example, group 1 at 0 and group 5 at 10 with length 3 give 13.
		/// The link start adds additionalOffset to the group's start, and group index+6 is the text
		/// after the location.
		/// </summary>
		bool ParseLocationInMessage(string input, IPathResolver operation, int additionalOffset, out LogSource filepos, out int extraLengthAsSeenInTheFile, out int origLength, out string after)
			{
			RegexMatch m = Parent.regexes.LD.MessageWithLocation.Match(input);
			int index = 0;
			if (!m.Success)
				{
				m = Parent.regexes.LD.MessageWithObjectFileLocation.Match(input);
				index = 1;
				}
			if (!m.Success)
				{
				filepos = new LogSource();
				extraLengthAsSeenInTheFile = origLength = 0;
				after = null;
				return false;
				}
			filepos = GccMessageParser.BuildLocation(m.Groups, operation, index + 1, 1);
			origLength = m.Groups[index + 5].Index + m.Groups[index + 5].Length - m.Groups[index + 1].Index;
			extraLengthAsSeenInTheFile = additionalOffset + m.Groups[index + 1].Index;
			after = m.Groups[index + 6].Value;
			return true;
			}

		public ParseResult2 ReadSettings(string line, ref ParseState parseState, IPathResolver operation, ref BuildMessageState messageState, out LogLineData result, out int lengthOfTheKnownToBeGoodPrefix)
			{
			int suffixCount;
			RegexMatch m;
			lengthOfTheKnownToBeGoodPrefix = 0;
			result = new LogLineData(line, BrushKind2.None, new LogSource());
			// The stored match is used once and then cleared by Interlocked.Exchange, so a later
			// line with the same text is matched again.
			if (OriginalLine == line && MatchAfterLDLine != null)
				m = Interlocked.Exchange(ref MatchAfterLDLine, null);
			else
				m = Parent.regexes.LD.LineWithLDPrefix.Match(line);
			int additionalOffset = 0;
			// Outside a message the line must carry the LD prefix, and location parsing starts at
			// group 3. Once inside, lines are parsed from column 0.
			if (!IsInsideMessage)
				{
				if (!m.Success)
					{
					result = new LogLineData();
					return ParseResult2.DiscardTheLine;
					}
				IsInsideMessage = true;
				additionalOffset = m.Groups[3].Index;
				}
			string messageAfterLd;
			// The location, link start and link length are written straight into the result's
			// fields.
			if (!ParseLocationInMessage(line.Substring(additionalOffset), operation, additionalOffset, out result.FilePosition, out result.LinkStart, out result.LinkLength, out messageAfterLd))
				{
				// With no location, the remaining text becomes a Note that ends the message.
				Ret.Type = ParsedBuildMessageType.Note;
				Ret.Message = line.Substring(additionalOffset);
				return ParseResult2.ContinueWithoutInterruption | ParseResult2.InterruptedAfterThisLine | ParseResult2.PerformInterruptingOperationsAfter;
				}
			// A disambiguation line only adds context and returns without the interrupting flags,
			// so the message goes on.
			if (HandleDisambugationLinkerMessages(messageAfterLd, ref messageState, result.FilePosition))
				return ParseResult2.ContinueWithoutInterruption;
			// Splits "first defined here" text: group 1 stays as the message and group 2 is parsed
			// for the second location. When the list is new, the current location is seeded as its
			// first note.
			if ((m = Parent.regexes.LD.FirstDefinedHereMessage.Match(messageAfterLd)).Success)
				{
				string restOfMessage = m.Groups[2].Value;
				messageAfterLd = m.Groups[1].Value;
				LogSource location;
				int l;
				if (ParseLocationInMessage(restOfMessage, operation, 0, out location, out l, out suffixCount, out restOfMessage))
					{
					if (CallStack == null)
						CallStack = new List<BuildNote>() {new BuildNote() {Location = result.FilePosition}};
					CallStack.Add(new BuildNote {Location = location, Kind = NoteKind.Definition, Name = "here"});
					}
				}
			// Error is tested before Warning, so text matching both counts as an error; text
			// matching neither is a Note.
			if ((m = Parent.regexes.LD.Error.Match(messageAfterLd)).Success)
				Ret.Type = ParsedBuildMessageType.Error;
			else if ((m = Parent.regexes.LD.Warning.Match(messageAfterLd)).Success)
				Ret.Type = ParsedBuildMessageType.Warning;
			else
				Ret.Type = ParsedBuildMessageType.Note;
			result.Brush = Ret.Brush;
			Ret.Location = result.FilePosition;
			Ret.Message = messageAfterLd;
			// The caller's message state is updated from Ret on every located line.
			messageState.AssignFrom(Ret);
			return ParseResult2.ContinueWithoutInterruption | ParseResult2.InterruptedAfterThisLine | ParseResult2.PerformInterruptingOperationsAfter;
			}
		/// <summary>
		/// On a match, adds a Context note and sets the message state to text like "In function
		/// 'main'" at startPos.
		/// </summary>
		bool HandleDisambugationLinkerMessages(string line, ref BuildMessageState messageState, LogSource startPos)
			{
			RegexMatch m = Parent.regexes.LD.DisambiguationMessage.Match(line);
			if (m.Success)
				{
				if (CallStack == null)
					CallStack = new List<BuildNote>();
				BuildNote item = new BuildNote() {Location = startPos, Context = m.Groups[1].Value, Name = m.Groups[2].Value, Kind = NoteKind.Context};
				CallStack.Add(item);
				messageState.Assign(ParsedBuildMessageType.Note, "In " + item.Context + " '" + item.Name + "'", startPos);
				return true;
				}
			return false;
			}
		}

	/// <summary>
	/// Handles a single fallback line, which always becomes an Error.
	/// </summary>
	private class LinkerFallbackParser : IConfigReader
		{
		LinkerParserFactory Parent;
		private BuildMessage pbm;
		public LinkerFallbackParser(LinkerParserFactory parent)
			{
			Parent = parent;
			}

		public BuildMessage CreateHandle(bool isInterrupted)
			{ return pbm; }

		public ParseResult2 ReadSettings(string line, ref ParseState parseState, IPathResolver operation, ref BuildMessageState messageState, out LogLineData marker, out int lengthOfTheKnownToBeGoodPrefix)
			{
			lengthOfTheKnownToBeGoodPrefix = 0;
			RegexMatch m = Parent.regexes.LD.FallbackLocationRule.Match(line);
			if (m.Success)
				{
				// The location is built from group 1 onward and the message text is taken from
				// group 4.
				LogSource pos = GccMessageParser.BuildLocation(m.Groups, operation, 1, 0);
				marker = new LogLineData(line, BrushKind2.Error, pos, m.Groups, 1, 2);
				pbm = new BuildMessage() {Location = pos, Type = ParsedBuildMessageType.Error, Message = m.Groups[4].Value};
				}
			else
				{
				marker = new LogLineData(line, BrushKind2.Error, new LogSource());
				// With no location, the whole line is used as the message text.
				pbm = new BuildMessage() {Type = ParsedBuildMessageType.Error, Message = line};
				}
			return ParseResult2.ContinueWithoutInterruption | ParseResult2.InterruptedAfterThisLine | ParseResult2.PerformInterruptingOperationsAfter;
			}
		}

	}

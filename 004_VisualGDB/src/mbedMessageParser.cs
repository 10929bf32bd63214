/*
 * Turns Mbed build-log lines into build messages. Translate returns a new parser when a line
 * matches either the located message pattern or the generic one. ReadSettings then fills that
 * parser's single message from the line, and CreateHandle returns it. Located messages get a
 * resolved file path with a zero-based line and column. Generic messages carry only a type and
 * text.
 */
using System;
using System.Linq;
using CppEngine.BuildMessageParsers;
using MeldeTia.Tools;
using ZalmeZa.Parsing.BuildLog;

internal class MbedMessageRecognizer : BuildMessageParserBase, IPathTranslator
{
	public int Priority
	{
		get
		{
			return 500;
		}
	}

	public MbedMessageRecognizer(CppRegularExpressionCollection.BuildMessageRegexes buildMessageRegexes) : base(buildMessageRegexes)
	{
	}

	public IConfigReader Translate(string line, IBuildLogSource source)
	{
		if (regexes.Mbed.Message.IsMatch(line) || regexes.Mbed.GenericMessage.IsMatch(line))
		{
			return new MbedMessageRecognizer.MbedMessageParser(this);
		}
		return null;
	}

	private class MbedMessageParser : IConfigReader
	{
		private MbedMessageRecognizer recognizer;

		private BuildMessage message;

		public MbedMessageParser(MbedMessageRecognizer recognizer)
		{
			this.recognizer = recognizer;
		}

		public BuildMessage CreateHandle(bool complete)
		{
			return this.message;
		}

		public ParseResult2 ReadSettings(string line, ref ParseState state, IPathResolver pathResolver, ref BuildMessageState messageState, out LogLineData lineData, out int extraLineCount)
		{
			// The located pattern is tried first, so a line that matches both patterns keeps its
			// file location.
			RegexMatch match = this.recognizer.regexes.Mbed.Message.Match(line);
			extraLineCount = 0;
			if (match.Success)
			{
				// Group 4 holds numbers separated by colons. For example, "12:5" gives {12, 5},
				// and any part that is not a number becomes null instead of throwing.
				Nullable<int>[] nullables = (
					from n in match.Groups[4].Value.Split(new char[] { ':' })
					select ParseNullableInt(n)).ToArray<Nullable<int>>();
				// The path is groups 2 and 3 joined together. The resolver's result and the raw
				// text are both kept.
				string str = string.Concat(match.Groups[2].Value, match.Groups[3].Value);
				// Any type word other than "error", in any letter case, is treated as a warning.
				this.message.Type = (match.Groups[1].Value.ToLower() == "error" ? ParsedBuildMessageType.Error : ParsedBuildMessageType.Warning);
				this.message.Message = match.Groups[5].Value;
				this.message.Location = new LogSource(pathResolver.Locate(str), str, (DataExtensions.TryGet<Nullable<int>>(nullables, 0) - 1).GetValueOrDefault(), (DataExtensions.TryGet<Nullable<int>>(nullables, 1) - 1).GetValueOrDefault());
				lineData = new LogLineData(line, this.message.Brush, this.message.Location, match.Groups, 2, 2);
				return ParseResult2.Accepted | ParseResult2.MessageCreated | ParseResult2.LineConsumed;
			}
			// This is the fallback for messages with no file position. Their location stays at its
			// default.
			if ((match = this.recognizer.regexes.Mbed.GenericMessage.Match(line)).Success)
			{
				this.message.Type = (match.Groups[1].Value.ToLower() == "error" ? ParsedBuildMessageType.Error : ParsedBuildMessageType.Warning);
				this.message.Message = match.Groups[2].Value;
				lineData = new LogLineData(line, this.message.Brush, default(LogSource));
				return ParseResult2.Accepted | ParseResult2.MessageCreated | ParseResult2.LineConsumed;
			}
			// A rejected line still has to assign the out line data, so it gets the default brush.
			lineData = new LogLineData(line, BrushKind2.Default, default(LogSource));
			return ParseResult2.Rejected;
		}

		private static Nullable<int> ParseNullableInt(string text)
		{
			int value;
			if (!int.TryParse(text, out value))
			{
				return null;
			}
			return value;
		}
	}
}

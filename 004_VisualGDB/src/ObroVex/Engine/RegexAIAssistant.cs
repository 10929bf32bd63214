using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using ObroVex.Interfaces;
using ZalmeZa.RegularExpressions;

namespace ObroVex.Engine
{
	/// <summary>
	/// Asks a language model to write or fix one rule of a regex sheet (the regex editor's AI
	/// controls, RegexEditorViewModel.AIEditor): from the rule's schema, the sample lines and the
	/// user's instructions it gets back a regular expression and the schema field that each of its
	/// capture groups fills. Each request is one model run, listed in the engine's chat log.
	/// </summary>
	public class RegexAIAssistant : IDisposable
	{
		const string RegexPrefix = "REGEX:";
		const string GroupPrefix = "GROUP ";
		const string NoValue = "-";

		readonly RegularExpressionSchema _Schema;
		readonly string[] _Lines;
		readonly AIEngine _Engine;
		readonly LanguageModelSetup _Setup;
		readonly string _Instructions;
		readonly ChatSession _Chat;

		public RegexAIAssistant(RegularExpressionSchema schema, string[] lines, AIEngine engine, IValueStore<LanguageModelSetup> model, string instructions)
		{
			_Schema = schema ?? throw new Exception("Missing regex schema");
			// Empty lines carry nothing to match, as in the editor's own matching.
			_Lines = (lines ?? new string[0]).Where(l => !string.IsNullOrEmpty(l)).ToArray();
			_Engine = engine;
			_Setup = model.Current ?? throw new Exception("The selected model is no longer configured");
			_Instructions = instructions;
			_Chat = engine.ModelStore.OpenChatSession(_Setup);
		}

		/// <summary>
		/// The regex and the field of each capture group: FieldMappings[i] is the field of group
		/// i + 1, null when the group fills no field of the schema. A failed request completes with
		/// the default value, whose FieldMappings is null (the editor's completer checks that).
		/// </summary>
		public struct Result
		{
			public string FixedRegex;
			public string[] FieldMappings;
		}

		string[] FieldNames => _Schema.Fields.EnsureNotNull().Select(f => f.Name).ToArray();

		/// <summary>
		/// Asks which part of each sample line is which field of the schema: one entry per sample
		/// line, holding the value of each schema field in the schema's order (null when the line
		/// has no such value).
		/// </summary>
		public string[][] GetLikelyInputGroups(UiDispatcher.BackgroundTask task)
		{
			if (_Lines.Length == 0)
				throw new Exception("Please provide sample lines to generate the regex from");

			var fields = FieldNames;
			var sb = new StringBuilder();
			sb.AppendLine("Split each of the lines below into the following fields: " + string.Join(", ", fields) + ".");
			sb.AppendLine($"Reply with exactly one line per input line, in the same order, holding the field values in the order given above, separated by a tab character. Write {NoValue} for a field that the line does not have.");
			AppendInstructions(sb);
			sb.AppendLine("Lines:");
			foreach (var line in _Lines)
				sb.AppendLine(line);

			var reply = ReplyLines(Run(task, "Split regex sample lines", sb.ToString()));
			var result = new string[_Lines.Length][];
			for (int i = 0; i < _Lines.Length; i++)
			{
				var parts = i < reply.Length ? reply[i].Split('\t') : new string[0];
				result[i] = new string[fields.Length];
				for (int f = 0; f < fields.Length && f < parts.Length; f++)
				{
					var value = parts[f].Trim();
					result[i][f] = value == NoValue || value == "" ? null : value;
				}
			}
			return result;
		}

		/// <summary>
		/// Asks for a regex that matches every sample line and captures the values found by
		/// GetLikelyInputGroups.
		/// </summary>
		public Result GenerateRegexFromGroups(UiDispatcher.BackgroundTask task, string[][] groups)
		{
			var fields = FieldNames;
			var sb = new StringBuilder();
			sb.AppendLine("Write a .NET regular expression that matches each of the lines below and captures the listed field values in capture groups.");
			AppendReplyFormat(sb, fields);
			AppendInstructions(sb);
			for (int i = 0; i < _Lines.Length; i++)
			{
				sb.AppendLine("Line: " + _Lines[i]);
				var values = groups?.ElementAtOrDefault(i);
				for (int f = 0; f < fields.Length; f++)
					if (values?.ElementAtOrDefault(f) is string v)
						sb.AppendLine($"  {fields[f]}: {v}");
			}

			return ParseResult(Run(task, "Generate regex", sb.ToString()));
		}

		/// <summary>
		/// Asks for a corrected version of the rule's regex and group mappings, following the
		/// user's instructions.
		/// </summary>
		public Result TryFixRegex(UiDispatcher.BackgroundTask task, RegularExpressionSheet.Rule rule)
		{
			var fields = FieldNames;
			var sb = new StringBuilder();
			sb.AppendLine("Update the .NET regular expression below and the fields that its capture groups fill.");
			sb.AppendLine(RegexPrefix + " " + rule.RegularExpression);
			foreach (var m in rule.Mappings.EnsureNotNull().OrderBy(m => m.GroupIndex))
				sb.AppendLine($"{GroupPrefix}{m.GroupIndex}: {m.Field}");
			AppendReplyFormat(sb, fields);
			AppendInstructions(sb);
			if (_Lines.Length > 0)
			{
				sb.AppendLine("Sample lines:");
				foreach (var line in _Lines)
					sb.AppendLine(line);
			}

			return ParseResult(Run(task, "Fix regex", sb.ToString()));
		}

		void AppendReplyFormat(StringBuilder sb, string[] fields)
		{
			sb.AppendLine("The available fields are: " + string.Join(", ", fields) + ".");
			sb.AppendLine($"Reply with a line \"{RegexPrefix} <regular expression>\", followed by one line \"{GroupPrefix}<number>: <field>\" for each capture group that fills a field.");
		}

		void AppendInstructions(StringBuilder sb)
		{
			if (!string.IsNullOrWhiteSpace(_Instructions))
				sb.AppendLine("Additional instructions: " + _Instructions);
		}

		/// <summary>
		/// Takes the regex from the reply's REGEX line and the field of each group from its GROUP
		/// lines. A field that the schema does not have leaves its group unmapped; a reply without
		/// a regex, or with one that does not parse, fails the request.
		/// </summary>
		Result ParseResult(string reply)
		{
			var fields = new HashSet<string>(FieldNames);
			string regex = null;
			var mappings = new Dictionary<int, string>();
			foreach (var line in ReplyLines(reply))
			{
				if (line.StartsWith(RegexPrefix))
					regex = line.Substring(RegexPrefix.Length).Trim();
				else if (line.StartsWith(GroupPrefix))
				{
					int colon = line.IndexOf(':');
					if (colon > 0 && int.TryParse(line.Substring(GroupPrefix.Length, colon - GroupPrefix.Length).Trim(), out int group) && group > 0)
					{
						var field = line.Substring(colon + 1).Trim();
						if (fields.Contains(field))
							mappings[group] = field;
					}
				}
			}

			if (string.IsNullOrEmpty(regex))
				throw new Exception("The model did not return a regular expression");
			try
			{
				new Regex(regex);
			}
			catch (ArgumentException ex)
			{
				throw new Exception("The model returned an invalid regular expression: " + ex.Message);
			}

			var result = new string[mappings.Count == 0 ? 0 : mappings.Keys.Max()];
			foreach (var kv in mappings)
				result[kv.Key - 1] = kv.Value;
			return new Result { FixedRegex = regex, FieldMappings = result };
		}

		/// <summary>
		/// The reply's lines without code fences and blank lines.
		/// </summary>
		static string[] ReplyLines(string reply)
		{
			return reply.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim() != "" && !l.TrimStart().StartsWith("```")).ToArray();
		}

		string Run(UiDispatcher.BackgroundTask task, string title, string prompt)
		{
			if (task?.CancelRequested == true)
				throw new OperationCanceledException();

			var runInfo = new ModelRunInfo(_Setup);
			task?.ReportProgress(new StatusReport(runInfo.DisplayName + ": " + title.ToLower() + "...", -1d));
			var messages = new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.User, Text = prompt } };
			var runner = _Chat.CreateCompletionRun(runInfo, messages, null) ?? throw new Exception("Unknown model: " + _Setup.Key);
			ModelRunOutcome outcome;
			using (var request = _Engine.ChatLog.BeginRequest(title, runInfo, messages, task, new ObservableTextBuffer(), null))
			{
				try
				{
					outcome = runner.Execute(request);
					request.Complete(outcome);
				}
				catch (Exception ex)
				{
					request.Fail(ex);
					throw;
				}
			}

			return outcome.Messages.EnsureNotNull().OfType<TextChatMessage>().LastOrDefault()?.Text ?? throw new Exception("Model reply was empty");
		}

		public void Dispose()
		{
			_Chat?.Dispose();
		}
	}
}

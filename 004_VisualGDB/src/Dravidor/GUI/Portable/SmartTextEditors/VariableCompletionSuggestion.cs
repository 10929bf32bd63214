/*
 * Builds completion entries for variables from three sources, each with its own icon and sort
 * rank: name/value pairs (rank 1), DictionaryEntry items (rank 2, with values truncated) and
 * SettingInfo records (rank 0). The first two insert the reference form $(name) and show the value
 * as a hint.
 */
using System;
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class VariableCompletionSuggestion : BasicCompletionSuggestion
	{
		public string VariableName => DisplayText;
		public readonly int SortOrder;

		public VariableCompletionSuggestion(KeyValuePair<string, string> kv)
		{
			Icon = SettingTextSuggestionType.Variable;
			SortOrder = 1;
			DisplayText = kv.Key;
			RawValue = "$(" + kv.Key + ")";
			VariableValue = "= " + kv.Value;
		}

		public VariableCompletionSuggestion(System.Collections.DictionaryEntry kv)
		{
			Icon = SettingTextSuggestionType.EnvVariable;
			SortOrder = 2;
			DisplayText = kv.Key.ToString();
			RawValue = $"$({kv.Key})";
			var val = kv.Value.ToString() ?? "";
			// Long values are cut to 40 characters plus an ellipsis, so a 50-character value shows
			// as 43 characters.
			if (val.Length > 40)
				val = val.Substring(0, 40) + "...";
			VariableValue = "= " + val;
		}

		public VariableCompletionSuggestion(SettingInfo info)
		{
			SortOrder = 0;
			Icon = info.Type == SettingKind.StaticVariable ? SettingTextSuggestionType.StaticVariable : SettingTextSuggestionType.DynamicVariable;
			// No VariableValue is set here, so IsVariable is false and the inserted raw value is
			// the bare name rather than $(name).
			DisplayText = RawValue = info.VariableName;
		}

		public string VariableValue { get; set; }

		public bool IsVariable => VariableValue != null;
	}
}

using System;

/// <summary>
/// What typing a token sets off in the editor (completion, brace matching, parameter help);
/// the language service's counterpart of the editor's token triggers, flag for flag.
/// </summary>
[Flags]
public enum CommandStatus
{
	None = 0,
	MemberSelect = 1,
	MatchBraces = 2,
	CompleteWord = 4,
	TypeChar = 8,
	ParameterStart = 16,
	ParameterNext = 32,
	ParameterEnd = 64,
	ParameterInfo = 128,
	MethodTip = ParameterStart | ParameterNext | ParameterEnd | ParameterInfo,
}

using System.Collections.Generic;

/// <summary>
/// The tokens of one line as CppTokenizerWrapper gives them, with the state that the next line of
/// the same file starts from.
/// </summary>
public class TokenizedLine
{
	readonly IEnumerable<NativeTokenInfo> _Tokens;

	public TokenizedLine(IEnumerable<NativeTokenInfo> tokens, int state)
	{
		_Tokens = tokens;
		State = state;
	}

	public int State { get; }

	public IEnumerable<NativeTokenInfo> GetTokens() => _Tokens;
}

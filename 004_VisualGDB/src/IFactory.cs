/*
 * Extends TokenizerState with a parameterless Create method that returns a new LineToken.
 */
using ZalmeZa.Editor;

public interface IFactory : TokenizerState
{
	LineToken Create();
}

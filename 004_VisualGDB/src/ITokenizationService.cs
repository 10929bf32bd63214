/// <summary>
/// What the C/C++ editor's tokenizer (CppTokenizerWrapper) takes from the language service's
/// engine: the lexer settings, "+NAME" for each extra keyword that the user wants coloured as a
/// macro.
/// </summary>
public interface ITokenizationService
{
	string[] GetLexerSettings();
}

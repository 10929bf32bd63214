/*
 * Exposes a language entity's FQN, its token kind and a uint internal ID.
 */
namespace CppProjectEngine.CodeExplorer
{
	public interface ILanguageEntityItem
	{
		string FQN { get; }
		TokenKind TokenType { get; }

		uint GetInternalID();
	}
}

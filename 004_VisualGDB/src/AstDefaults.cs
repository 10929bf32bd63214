/// <summary>
/// The engine's parser settings that no code-sense setting changes (CompilerOptions.AstOptions).
/// </summary>
public static class AstDefaults
{
	/// <summary>
	/// How many macro definitions one parsed file keeps in its table.
	/// </summary>
	public const int MacroTableSize = 65536;
}

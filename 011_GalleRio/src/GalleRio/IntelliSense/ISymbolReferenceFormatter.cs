/*
 * Declares the full-path display flag for symbol reference formatting and the enums that classify
 * result icons, node flags and text block colors.
 */
namespace GalleRio.IntelliSense
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ISymbolReferenceFormatter
	{
		bool ShowFullFilePaths { get; }
	}

	public enum SymbolFindResultIcon
	{
		None,
		Write,
		Declaration,
		Call,
		Sizeof,
		AddressOf,
		TypeConversion,
		VariableDeclaration
	}

	/// <summary>
	/// Flags combine bitwise: a node that is both IsWrite and IsMacro holds 0x4 | 0x8 == 0xC, so
	/// test it with a mask or HasFlag.
	/// </summary>
	[System.Flags]
	[System.Reflection.Obfuscation(Exclude = true)]
	public enum SymbolFindResultNodeFlags
	{
		None = 0,
		IsSynthetic = 0x1,
		IsWrite = 0x4,
		IsMacro = 0x8,
		IsDeclaration = 0x10,
		IsCall = 0x20,
		IsSizeof = 0x40,
		IsAddressOf = 0x80,
		IsTypeConversion = 0x100,
		IsVariableDeclaration = 0x200,
		IsOtherReference = 0x400,
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public enum TextBlockColorType
	{
		Default,
		NormalHighlight,
	}
}

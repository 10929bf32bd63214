namespace CppEngine
{
	/// <summary>
	/// The colour classes of C/C++ tokens that the code-sense engine reports and the editor paints
	/// with its own colourable items. Values run contiguously from 1: a table of colourable items is
	/// indexed by value - 1 and sized by the member count.
	/// </summary>
	public enum CppTokenColor
	{
		Identifier = 1,
		Keyword = 2,
		Comment = 3,
		String = 4,
		Operator = 5,
		ExcludedCode = 6,
		ClassTemplate = 7,
		Enum = 8,
		Field = 9,
		FunctionTemplate = 10,
		Function = 11,
		Label = 12,
		LocalVariable = 13,
		Macro = 14,
		MemberFunction = 15,
		MemberOperator = 16,
		Namespace = 17,
		Parameter = 18,
		StaticField = 19,
		StaticFunction = 20,
		Type = 21,
		GlobalVariable = 22,
		Structor = 23,
		TypeParam = 24,
		ValueParam = 25,
		NormalRef = 26,
		WriteRef = 27,
		MacroRef = 28,
		Number = 29,
		PreprocessorKeyword = 30,
		XMLDocComment = 31,
	}
}

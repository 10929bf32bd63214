using System;

/// <summary>
/// Which parts of a symbol's name a description leaves out. The one-letter members are the names
/// that other callers use for the same flags and their combinations.
/// </summary>
[Flags]
public enum MemberFlags
{
	None = 0,
	OmitScope = 1,
	OmitParameters = 2,
	OmitReturnType = 4,
	OmitTemplateArguments = 8,

	/// <summary>
	/// The qualified name with everything it holds.
	/// </summary>
	f = None,
	Qualified = None,
	b = OmitReturnType,
	/// <summary>
	/// The unique name: qualified, with parameters, without a return type.
	/// </summary>
	c = OmitReturnType,
	d = OmitParameters,
	/// <summary>
	/// The short name: the last segment alone.
	/// </summary>
	g = OmitScope | OmitParameters | OmitReturnType | OmitTemplateArguments,
	h = OmitScope,
	i = OmitTemplateArguments,
}

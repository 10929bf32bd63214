using System;

/// <summary>
/// Which parts of a symbol's name a description leaves out.
/// </summary>
[Flags]
public enum MemberFlags
{
	None = 0,
	OmitScope = 1,
	OmitParameters = 2,
	OmitReturnType = 4,
}

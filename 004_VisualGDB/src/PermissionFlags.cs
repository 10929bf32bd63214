/*
 * Single-bit permission flags that can be combined with bitwise OR.
 */
using System;

[Flags]
public enum PermissionFlags
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	Delete = 8,
	Create = 16,
	Modify = 32,
	Share = 64,
	Admin = 128,
	/// <summary>
	/// 32 + 64 + 128 gives 224, so Combined leaves out Read, Write, Execute, Delete and Create.
	/// </summary>
	Combined = Modify | Share | Admin
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public static class AccessPolicies
{
	/// <summary>
	/// Each value is a separate bit, so a mask such as Read | Write (3) can carry several rights at
	/// once, and None (0) means no right is set.
	/// </summary>
	[Flags]
	public enum AccessFlags
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4
	}

	public interface IAccessProcessor
	{
		IAccessContext Context { get; }
		IAccessOptions Options { get; }
		ProjectInfo2 Process(IAccessRequest request);
	}

	public interface IExtendedAccessProcessor : IEndpointPair
	{
		AccessFlags Secondary { get; }
	}
}

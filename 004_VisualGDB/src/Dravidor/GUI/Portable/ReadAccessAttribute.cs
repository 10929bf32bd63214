using System;

namespace Dravidor.GUI.Portable
{
	/// <summary>
	/// Marks a struct or accessor whose values are only read by the code that receives them.
	/// </summary>
	[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
	public sealed class ReadAccessAttribute : Attribute
	{
	}
}

using System;

namespace Dravidor.Settings
{
	/// <summary>
	/// An enum member that lists of selectable values leave out (e.g. a flag bit that is only
	/// combined with other values).
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ExcludeFromListAttribute : Attribute
	{
	}
}

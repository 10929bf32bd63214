using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// Thrown by a session that waited for a reply when the target exited instead.
	/// </summary>
	public class TargetExitedException : Exception
	{
		public TargetExitedException() : base("The target has exited")
		{
		}
	}
}

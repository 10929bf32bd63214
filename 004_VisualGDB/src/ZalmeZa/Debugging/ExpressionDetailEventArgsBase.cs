using System;

namespace ZalmeZa.Debugging
{
	/// <summary>
	/// Base of the events that the detail viewers raise about the detail they show.
	/// </summary>
	public class ExpressionDetailEventArgsBase : EventArgs
	{
	}
}

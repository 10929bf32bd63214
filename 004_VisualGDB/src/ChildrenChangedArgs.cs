using System;

public class ChildrenChangedArgs : EventArgs
{
	/// <summary>
	/// True while the children are still being fetched; the final notification has it false.
	/// </summary>
	public readonly bool IsPreliminaryNotification;

	public ChildrenChangedArgs(bool isPreliminaryNotification)
	{
		IsPreliminaryNotification = isPreliminaryNotification;
	}
}

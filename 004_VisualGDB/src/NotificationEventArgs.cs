/*
 * Abstract base for notification event args; the protected constructor means only derived types,
 * such as the nested change notification, can be created.
 */
using System;

public abstract partial class NotificationEventArgs : EventArgs
{
	protected NotificationEventArgs(){}

	public class ChangeNotification : NotificationEventArgs
	{
		public readonly string Name;
		public readonly string Message;
		/// <summary>
		/// Tells the receiver whether the reported change succeeded.
		/// </summary>
		public readonly bool IsSuccess;
		
		public ChangeNotification(string name, string message, bool isSuccess)
		{
			Name = name;
			Message = message;
			IsSuccess = isSuccess;
		}
	}
}

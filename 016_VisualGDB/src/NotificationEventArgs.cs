public partial class NotificationEventArgs : System.EventArgs
{
	/// <summary>
	/// The document this notification is about; both nested subclasses pass it through the base
	/// constructor.
	/// </summary>
	public readonly DocumentTracker.OpenDocument2 Payload;

	public NotificationEventArgs(DocumentTracker.OpenDocument2 document)
	{
		this.Payload = document;
	}

	/// <summary>
	/// Adds the DocumentInfo supplied alongside the document.
	/// </summary>
	public class DetailedNotificationEventArgs : NotificationEventArgs
	{
		public readonly DocumentTracker.DocumentInfo Context;

		public DetailedNotificationEventArgs(DocumentTracker.OpenDocument2 document, DocumentTracker.DocumentInfo context)
			: base(document)
		{
			this.Context = context;
		}
	}

	/// <summary>
	/// Carries nothing beyond the base document and adds only a distinct type.
	/// </summary>
	public class SimpleNotificationEventArgs : NotificationEventArgs
	{
		public SimpleNotificationEventArgs(DocumentTracker.OpenDocument2 document)
			: base(document)
		{
		}
	}
}

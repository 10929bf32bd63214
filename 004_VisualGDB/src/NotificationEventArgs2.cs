/*
 * Event argument types for notifications, with an error-specific subclass.
 */
using System;

public class NotificationEventArgs2 : EventArgs
{
    public class ErrorEventArgs : NotificationEventArgs2
    {
    }
}

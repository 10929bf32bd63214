/// <summary>
/// Raised when the review of an AI edit of a document ends (EditableDocument's edit session,
/// Finished): the edit session and why its review ended.
/// </summary>
public delegate void EditFinishedHandler(PendingEdit edit, SessionEndReason reason);

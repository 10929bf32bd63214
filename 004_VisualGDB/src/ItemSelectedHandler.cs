/// <summary>
/// Raised with the session the selected item belongs to, plus the event data.
/// </summary>
public delegate void ItemSelectedHandler(ResponseSession session, ItemEventArgs args);

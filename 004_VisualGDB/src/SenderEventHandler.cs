/// <summary>
/// Event-style delegate passing a typed sender and a typed object, with no EventArgs constraint.
/// </summary>
public delegate void SenderEventHandler<TSender, TObject>(TSender sender, TObject obj);

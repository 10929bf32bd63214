using ZalmeZa.Commands;

/// <summary>
/// Raised before a path selector browses, so that the handler can name (or replace) the computer
/// that the dialog lists.
/// </summary>
public delegate void RemoteHostSelectingHandler(object sender, ref RemoteHostSettings host);

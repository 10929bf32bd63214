using System;

/// <summary>
/// Told about a file that could not be transferred; the transfer goes on with the other files.
/// </summary>
public delegate void TransferErrorHandler(string path, Exception error);

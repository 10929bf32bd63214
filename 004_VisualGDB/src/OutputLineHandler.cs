/// <summary>
/// Receives one line of a command's output together with its kind (normal, error, raw ...).
/// </summary>
public delegate void OutputLineHandler(string line, ZalmeZa.Building.OutputLineType type);

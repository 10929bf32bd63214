/// <summary>
/// Runs a tool (a compiler) with the given arguments and returns the lines it printed, or null
/// when it gave nothing to read.
/// </summary>
public delegate string[] CommandInvoker(string arguments);

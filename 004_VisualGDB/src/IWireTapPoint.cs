/*
 * Delegate type that resolves a remote file source from two strings.
 */
using VisualGDBExtensibility;
using ZalmeZa.FileFormats.TraceFiles;

public delegate IRemoteFileSource NameResolver(string first, string second);


/*
 * Writes a message, built from a format and its arguments, into a log sink.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface ILogWriter
{
	void Log(ILogSink sink, string format, object[] args);
}

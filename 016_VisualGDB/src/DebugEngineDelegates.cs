/*
 * Declares delegate types for debug-engine callbacks and error reports. In an error report,
 * showToUser defaults to true.
 */
using System;
using VisualGDB;

internal delegate void DebugEngineCallback(GDBDebugEngine engine);

public delegate void ErrorReportHandler(Exception exception, bool showToUser = true);

using System;

/// <summary>
/// Where the code map controller reports an exception that it survives (CodeMapController.ReportError
/// passes true for nonFatal).
/// </summary>
public delegate void NonFatalExceptionHandler(Exception ex, bool nonFatal);

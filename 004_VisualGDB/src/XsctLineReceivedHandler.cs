using System;

/// <summary>
/// One line of an XSCT session; isInternalCommand tells a command the program sent for its own
/// work (and the output of it) from one the user typed into the session window.
/// </summary>
public delegate void XsctLineReceivedHandler(XsctLineType lineType, XsctDirection direction, string line, bool isInternalCommand, DateTime timestamp);

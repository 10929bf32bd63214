/*
 * Defines a void callback that takes a session, an event target, a stream kind, a status string, a
 * sender and a timestamp.
 */
using System;

public delegate void RecordUpdatedHandler(ResponseSession context, GdbEventTarget project, GdbStreamKind toolchain, string status, object sender, DateTime t);

/*
 * Callback type that takes a GDBDebugEngine and returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal delegate void DebugEngineHandler(VisualGDB.GDBDebugEngine a);

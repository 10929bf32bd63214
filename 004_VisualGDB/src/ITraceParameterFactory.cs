/*
 * Debug settings validator and converter that also turns a settings object into the trace debug
 * parameters of a GDB session launch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

internal interface ITraceParameterFactory : IDebugSettingsValidator, DebugSettings, IConverterInfo
{
	VisualGDB.GDBSessionLaunchOptions.TraceDebugParameters CreateTraceParameters(object settings);
}

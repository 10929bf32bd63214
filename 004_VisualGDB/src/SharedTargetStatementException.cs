/*
 * Raised when the statement that defines the current target is shared by other targets, so it
 * can't be edited automatically.
 */
using System;
using ZalmeZa.CodeModel;
using Dravidor.PropertyEngine;

public class SharedTargetStatementException : Exception { public SharedTargetStatementException(TargetBacktraceEntry l) : 
    base($"The {l.StatementName} statement used to define the current target is also used by other targets and cannot be edited automatically.\r\nConsider defining a project-specific property schema to support editing custom target macros.") { } }

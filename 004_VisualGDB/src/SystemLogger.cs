/*
 * Declares logging methods and a Type-taking attribute, all with empty bodies that discard their
 * arguments.
 */
using System;

/// <summary>
/// Writes diagnostic messages
/// </summary>
public static class SystemLogger {
	public static void Log (string Text) {
	}

	public static void LogToAll (string Text) {
	}
}

public class RelatedTypeAttribute : Attribute {
	public RelatedTypeAttribute (Type Type) {
	}
}

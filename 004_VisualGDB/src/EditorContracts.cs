/*
 * Nests two editor interfaces in one static class: a context that adds an expression and its
 * source position to an endpoint pair, and a host that exposes its state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public static class EditorContracts
{
	public interface IEditorContext : IEndpointPair
	{
		ExpressionBase Expression { get; }
		SourceCoordinates Position { get; }
	}

	public interface IEditorHost
	{
		IEditorHostState State { get; }
	}
}

/*
 * Declares a labelled rewriter whose Rewrite takes a statement factory, a build log, command
 * arguments, a logger and a flag, and returns a variable source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface IStatementRewriter<_Statement, _NewStatementArgs> where _Statement : ComponentReference
{
	string Label { get; }
	VariableModel.IVariableSource Rewrite(IStatementFactory<_Statement, _NewStatementArgs> factory, BuildLog2 log, CommandArguments arguments, IRewriteLogger logger, bool flag);
}

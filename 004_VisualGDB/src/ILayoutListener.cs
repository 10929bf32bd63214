/*
 * Receives the rows that a completed layout pass laid out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface ILayoutListener
{
	void OnLayoutPassCompleted(ILayoutPass[] passes);
}

/*
 * Turns a model source into a model of type TModel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface IModelConverter<TModel, TSmallUpdateClass>
{
	TModel Convert(IModelSource source);
}

/*
 * Supplies a CodeAnnotationSet for a given path and raises Refreshed, a parameterless Action
 * event.
 */
using System;
using CppProjectEngine.Annotations;

public interface IAnnotationProvider2 : IAnnotationBase
{
	CodeAnnotationSet GetAnnotations(string path);
	event Action Refreshed;
}

/*
 * Describes code annotations. Each record pairs a source location with an ICodeAnnotation, which
 * exposes its type key, priority, sort order and initial height and builds a WPF FrameworkElement
 * through CreateInstance; a set holds an array of records plus an alignment mode.
 */
using System.Windows;
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.Annotations
{
	public enum AnnotationAlignmentMode
	{
		None, ToFunctionStarts
	}

	public interface ICodeAnnotation
	{
		object TypeKey { get; }
		int InTypePriority { get; }
		int SortOrder { get; }
		double InitialHeight { get; }

		FrameworkElement CreateInstance();
	}

	public struct CodeAnnotationRecord
	{
		public SourceCoordinates Location;
		public ICodeAnnotation Annotation;
	}

	public struct CodeAnnotationSet
	{
		public CodeAnnotationRecord[] Records;

		public AnnotationAlignmentMode AlignmentMode;
	}
}

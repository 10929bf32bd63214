/*
 * Bundles the source directory, CMake target, project settings and converter parameters into one
 * record struct.
 */
using System.Collections.Generic;
using VisualGDB;

internal class BspConversion
{
	public record struct ManagedBspConversionRequest(string MainSourceDirectory, CMakeTargetItem Target, VisualGDBProjectSettings2 Settings, Dictionary<string, string> ConverterParameters);
}

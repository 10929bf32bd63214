/*
 * Named converter that lists its accepted input types and the result type of Convert.
 */
using System;

public interface IConverterInfo
{
	string Name { get; }
	Type[] SupportedTypes { get; }
	Type ResultType { get; }
	object Convert(object value);
}

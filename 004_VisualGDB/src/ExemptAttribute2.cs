/*
 * Declares an empty attribute with no members, marked with itself.
 */
using System;

[ExemptAttribute2]
internal sealed class ExemptAttribute2
	: Attribute
{
	public ExemptAttribute2()
	{
	}
}

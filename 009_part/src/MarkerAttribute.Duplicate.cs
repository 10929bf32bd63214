/*
 * Declares an empty attribute with no data, applied both to itself and to ModuleVersionAttribute.
 */
using System;

[Marker]
internal sealed class MarkerAttribute : Attribute
{
}

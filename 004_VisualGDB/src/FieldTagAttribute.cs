/*
 * Attribute with no data that can be applied only to fields.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
[ChunkMarker]
public class FieldTagAttribute : Attribute
{
}

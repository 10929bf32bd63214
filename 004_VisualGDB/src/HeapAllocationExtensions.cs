/*
 * Extension methods reserve space on a Heap and wrap the resulting range. Blocks and arrays return
 * null when Allocate fails, while StoreObject throws and then serializes the object into the
 * reserved memory.
 */
using MeldeTia.Tools;
using System;
using System.Linq;

public static class HeapAllocationExtensions
{
    public static AllocatedBlock AllocateBlock(this Heap memory, uint v)
    {
        // The size is also passed as the alignment, which StoreObject passes as the second
        // argument, so a 16-byte block starts on a 16-byte boundary.
        var range = memory.Allocate(v, v);
        if (range == null)
            return null;
        return new AllocatedBlock(memory.Memory, range.Value, null);
    }

    public static AllocatedArray AllocateArray(this Heap memory, int objectCount, uint objectSize, ElementType attrs)
    {
        var range = memory.Allocate((uint)objectCount * objectSize, objectSize);
        if (range == null)
            return null;
        return new AllocatedArray(range.Value, objectSize, objectCount, attrs, memory.Memory);
    }

    public static SerializableObject StoreObject(this Heap memory, SerializableObject layout, uint align)
    {
        var space = memory.Allocate((uint)layout.TotalSize, align);
        if (space == null)
            throw new Exception("Failed to allocate the space for " + layout);

        var range = space.Value;
        // The target range is assigned first, and then the serialized bytes are written starting
        // at its first address.
        layout.AssignTargetRange(memory.Memory, range);
        var value = layout.Serialize();
        memory.Memory.Write(range.First, value, 0, value.Length);
        return layout;
    }
}

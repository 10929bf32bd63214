/*
 * Decodes a binary table into named DataValue2 values. The table begins with a list of file paths,
 * then holds key/value pairs where each value is a kind byte followed by its payload. Lists and
 * objects are read recursively through ReadValue and ReadProperties, all sharing one ref offset
 * that advances through the buffer. After decoding, reference values can be swapped for the
 * top-level value whose key they name. ReadArrayByNames returns the values ordered by a given list
 * of names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using RefactorScript;

public static class ObjectDeserializer
{
    public static Dictionary<string, DataValue2> ReadDictionary(byte[] data, bool resolveReferences)
    {
        var offset = 0;
        // Each file record carries its own index, so records may come in any order; slots never
        // written stay null.
        var fileCount = RawTableRecord.ReadInt(data, ref offset);
        var files = new string[fileCount];

        for (var i = 0; i < fileCount; i++)
        {
            var index = RawTableRecord.ReadInt(data, ref offset);
            var file = RawTableRecord.ReadString(data, ref offset);
            // The error message reports the loop position i, not the bad index.
            if (index < 0 || index >= files.Length)
                throw new Exception("Invalid file index: " + i);
            files[index] = file;
        }

        var result = new Dictionary<string, DataValue2>();
        for (int count = RawTableRecord.ReadInt(data, ref offset), i = 0; i < count; i++)
        {
            var key = RawTableRecord.ReadString(data, ref offset);
            // A repeated key overwrites the earlier value.
            result[key] = ReadValue(data, ref offset, files);
        }

        if (resolveReferences)
        {
            // One visited set is shared across all roots, so each value is walked once and the
            // walk cannot loop on cycles that resolution creates.
            var visited = new HashSet<DataValue2>();
            foreach (var value in result.Values)
                ResolveReferences(value, result, visited);
        }

        return result;
    }

    private static void ResolveReferences(DataValue2 value, Dictionary<string, DataValue2> values, HashSet<DataValue2> visited)
    {
        if (visited.Contains(value))
            return;

        visited.Add(value);
        if (value is DataValue2.ListValue list)
        {
            for (var i = 0; i < list.Items.Length; i++)
            {
                // A list item is replaced with reference.Resolve(target), while an object property
                // gets the target itself. A key with no matching top-level value stays a
                // reference.
                if (list.Items[i] is DataValue2.ReferenceValue reference && values.TryGetValue(reference.Key, out var target))
                    list.Items[i] = reference.Resolve(target);
                ResolveReferences(list.Items[i], values, visited);
            }
        }
        else if (value is DataValue2.ObjectValue obj)
        {
            // Enumerates a copy so that assigning obj[...] inside the loop does not change the
            // collection being enumerated.
            foreach (var property in obj.Properties.ToArray())
            {
                if (property.Value is DataValue2.ReferenceValue reference && values.TryGetValue(reference.Key, out var target))
                    obj[property.Key] = target;
                ResolveReferences(property.Value, values, visited);
            }
        }
    }

    private static DataValue2 ReadValue(byte[] data, ref int offset, string[] files)
    {
        // The byte values follow ValueKind's declaration order, from Null = 0 up to Reference = 7.
        var kind = (ValueKind) RawTableRecord.ReadByte(data, ref offset);
        switch (kind)
        {
            case ValueKind.Null:
                return null;
            case ValueKind.String2:
                return new DataValue2.StringValue(RawTableRecord.ReadString(data, ref offset));
            case ValueKind.Reference:
                return new DataValue2.ReferenceValue(RawTableRecord.ReadString(data, ref offset));
            case ValueKind.Integer:
                return new DataValue2.BoolValue(RawTableRecord.ReadInt(data, ref offset));
            case ValueKind.Symbol:
            case ValueKind.SymbolIndexed:
                // Indexed symbols carry one extra int; plain ones get -1.
                return ReadSymbol(data, ref offset, kind == ValueKind.SymbolIndexed, files);
            case ValueKind.List:
                // Lists are stored in the same layout as properties; their keys are read and then
                // discarded.
                return new DataValue2.ListValue(ReadProperties(data, ref offset, files).ArraySelect(property => property.Value));
            case ValueKind.Object:
                // An object's payload is a count, that many type names, then its properties.
                var typeCount = RawTableRecord.ReadInt(data, ref offset);
                var typeNames = new string[typeCount];
                for (var i = 0; i < typeCount; i++)
                    typeNames[i] = RawTableRecord.ReadString(data, ref offset);

                return CreateObject(typeNames, ReadProperties(data, ref offset, files));
            default:
                throw new Exception("Unsupported object type: " + kind);
        }
    }

    private static DataValue2 ReadSymbol(byte[] data, ref int offset, bool indexed, string[] files)
    {
        var fileIndex = RawTableRecord.ReadInt(data, ref offset);
        var position = RawTableRecord.ReadInt(data, ref offset);
        var index = indexed ? RawTableRecord.ReadInt(data, ref offset) : -1;
        return new DataValue2.SymbolValue(files.TryGet(fileIndex), position, index);
    }

    private static DataValue2.ObjectValue CreateObject(string[] typeNames, KeyValuePair<string, DataValue2>[] properties)
    {
        var result = new DataValue2.ObjectValue(null, typeNames);
        foreach (var property in properties)
        {
            // $FQN is not copied as it is; instead it becomes three formatted name strings. The
            // short form also becomes Name if the object has none.
            if (property.Key == "$FQN")
            {
                var fqn = (property.Value as DataValue2.StringValue)?.Value;
                if (fqn == null)
                    throw new Exception("Object FQN is not a string");

                var name = Localizer.t(fqn);
                result["QualifiedName"] = new DataValue2.StringValue(name.q(MemberFlags.d | MemberFlags.i | MemberFlags.b));
                result["UniqueName"] = new DataValue2.StringValue(name.q(MemberFlags.c));
                result["ShortName"] = new DataValue2.StringValue(name.q(MemberFlags.g));
                if (result.Name == null)
                    result.Name = name.q(MemberFlags.g);
            }
            else
            {
                result[property.Key] = property.Value;
            }
        }

        return result;
    }

    private static KeyValuePair<string, DataValue2>[] ReadProperties(byte[] data, ref int offset, string[] files)
    {
        var count = RawTableRecord.ReadInt(data, ref offset);
        var result = new KeyValuePair<string, DataValue2>[count];
        for (var i = 0; i < count; i++)
        {
            var key = RawTableRecord.ReadString(data, ref offset);
            var value = ReadValue(data, ref offset, files);
            result[i] = new KeyValuePair<string, DataValue2>(key, value);
        }

        return result;
    }

    public static DataValue2[] ReadArrayByNames(byte[] data, string[] names)
    {
        var indices = new Dictionary<string, int>();
        for (var i = 0; i < names.Length; i++)
            indices[names[i] ?? ""] = i;
        var result = new DataValue2[names.Length];
        foreach (var entry in ReadDictionary(data, true))
            if (indices.TryGetValue(entry.Key, out var index))
                result[index] = entry.Value;
        return result;
    }

    private enum ValueKind
    {
        Null,
        Integer,
        String2,
        Symbol,
        SymbolIndexed,
        List,
        Object,
        Reference
    }
}

/*
 * Converts values to and from a compact binary layout, with the writer and reader handling types
 * in the same order. Strings are written as UTF-8 and arrays are written as elements; both carry a
 * 4-byte count prefix. Int, uint and enums take 4 bytes, long and ulong take 8, and bool and byte
 * take one. Nullable values, and classes when WithNullMarkers is set, are preceded by a one-byte
 * marker. Other types are written as their public instance fields, recursively, but only if they
 * belong to the root object's assembly or carry SerializableAttribute. Reading succeeds only with
 * the same flags and field order that were used for writing.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;

public static class RawBlockReader
{
    /// <summary>
    /// The assembly of T decides which nested types are read as plain objects; the caller's start
    /// value is not advanced.
    /// </summary>
    public static T Deserialize<T>(byte[] data, int start = 0, RawBlockWriter.SerializeOptions flags = RawBlockWriter.SerializeOptions.None)
    {
        return (T)DeserializeValue(data, typeof(T), ref start, typeof(T).Assembly, flags);
    }

    public static string ReadString(byte[] buffer, ref int position)
    {
        // The bounds check turns a short buffer into RawBlockCorruptException instead of an
        // exception from BitConverter.
        if (position + 4 > buffer.Length)
            throw new RawBlockCorruptException();
        int length = BitConverter.ToInt32(buffer, position);
        position += 4;
        // A negative or oversized length is rejected before GetString is reached.
        if (length < 0 || length > buffer.Length - position)
            throw new RawBlockCorruptException();

        // For example, with a 7-byte buffer, position 0 and a prefix of 3, the text is bytes 4 to
        // 6, and position ends at 7.
        string retval = Encoding.UTF8.GetString(buffer, position, length);
        position += length;

        return retval;
    }

    public static int ReadInt32(byte[] buffer, ref int position)
    {
        if (position + 4 > buffer.Length)
            throw new RawBlockCorruptException();
        int retval = BitConverter.ToInt32(buffer, position);
        position += 4;
        return retval;
    }

    public static long ReadInt64(byte[] buffer, ref int position)
    {
        if (position + 8 > buffer.Length)
            throw new RawBlockCorruptException();
        long retval = BitConverter.ToInt64(buffer, position);
        position += 8;
        return retval;
    }

    public class RawBlockCorruptException : Exception
    {
        public RawBlockCorruptException()
            : base("Raw block corrupt")
        {

        }
    }

    static object DeserializeObject(byte[] data, System.Type t, ref int position, RawBlockWriter.SerializeOptions flags)
    {
        return DeserializeObject(data, t, ref position, t.Assembly, flags);
    }

    /// <summary>
    /// A new instance is made through the parameterless constructor, and its fields are filled in
    /// GetFields order, which must match the order the writer used.
    /// </summary>
    static object DeserializeObject(byte[] data, System.Type t, ref int position, System.Reflection.Assembly thisAssembly, RawBlockWriter.SerializeOptions flags)
    {
        if (t.IsArray)
            return DeserializeValue(data, t, ref position, thisAssembly, flags);

        object retval = Activator.CreateInstance(t);
        foreach (FieldInfo fi in t.GetFields())
        {
            if (fi.IsStatic)
                continue;

            fi.SetValue(retval, DeserializeValue(data, fi.FieldType, ref position, thisAssembly, flags));
        }

        return retval;
    }

    static object DeserializeValue(byte[] data , System.Type t, ref int position, System.Reflection.Assembly thisAssembly, RawBlockWriter.SerializeOptions flags)
    {
        // A zero marker byte means null; any other value means the underlying type's bytes follow.
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Nullable<>)))
        {
            if (position >= data.Length)
                throw new RawBlockCorruptException();
            if (data[position++] == 0)
                return null;

            t = Nullable.GetUnderlyingType(t);
        }

        // Strings are classes, so they also carry a marker whenever WithNullMarkers is set.
        if (t.IsClass && (flags & RawBlockWriter.SerializeOptions.WithNullMarkers) != 0)
        {
            if (position >= data.Length)
                throw new RawBlockCorruptException();
            if (data[position++] == 0)
                return null;
        }

        if (t == typeof(string))
            return ReadString(data, ref position);
        if (t == typeof(int))
            return ReadInt32(data, ref position);
        // The 4 bytes are read as int and then cast, so the bytes FF FF FF FF give -1 and then
        // 4294967295.
        if (t == typeof(uint))
            return (uint)ReadInt32(data, ref position);
        if (t == typeof(ulong))
            return (ulong)ReadInt64(data, ref position);
        if (t == typeof(long))
            return ReadInt64(data, ref position);
        if (t == typeof(bool))
        {
            if (position >= data.Length)
                throw new RawBlockCorruptException();
            return data[position++] != 0;
        }

        if (t == typeof(byte))
        {
            if (position >= data.Length)
                throw new RawBlockCorruptException();
            return data[position++];
        }

        // Enums come back as a boxed int, not as a value of the enum type.
        if (t.IsEnum)
            return ReadInt32(data, ref position);

        if (t.IsArray)
        {
            int size = ReadInt32(data, ref position);
            // A negative count is always rejected; only byte arrays are checked against the
            // remaining length here, while other element types rely on the bounds checks of each
            // element read.
            if (size < 0 || (t == typeof(byte[]) && size > data.Length - position))
                throw new RawBlockCorruptException();
            // The array is created through the array type's single-int constructor, sized to the
            // count that was read.
            Array retval = (Array)t.GetConstructor(new Type[] { typeof(int) }).Invoke(new object[] { size });

            // Byte arrays are copied in one block; their length is checked against the remaining
            // data before allocation.
            if (t == typeof(byte[]))
            {
                Array.Copy(data, position, retval, 0, size);
                position += size;
            }
            else
            {
                for (int i = 0; i < size; i++)
                {
                    object value = DeserializeValue(data, t.GetElementType(), ref position, thisAssembly, flags);
                    retval.SetValue(value, i);
                }
            }

            return retval;
        }

        // This is the same rule the writer uses, so any type the writer wrote as fields is read
        // back as fields.
        if (t.Assembly == thisAssembly || t.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
            return DeserializeObject(data, t, ref position, thisAssembly, flags);


        throw new Exception("Unsupported type: " + t.ToString());
    }
}

public class RawBlockWriter
{
    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters: "é" gets a prefix of 2.
    /// </summary>
    static void WriteString(System.IO.Stream ixviro, string str)
    {
        byte[] data = Encoding.UTF8.GetBytes(str);
        ixviro.WriteBytes(BitConverter.GetBytes(data.Length));
        ixviro.WriteBytes(data);
    }

    static void WriteValue(System.IO.Stream ixviro, object value, Assembly thisAssembly, System.Type actualType, SerializeOptions flags)
    {
        // A boxed Nullable holds either null or the underlying value, so its runtime type is used
        // for the payload after marker 1.
        if (actualType.IsGenericType && (actualType.GetGenericTypeDefinition() == typeof(Nullable<>)))
        {
            if (value == null)
                ixviro.WriteBytes(new byte[1]);
            else
            {
                ixviro.WriteBytes(new byte[] { 1 });
                WriteValue(ixviro, value, thisAssembly, value.GetType(), flags);
            }
            return;
        }

        // With markers on, null gives a single zero byte; a non-null value gets marker 1 and then
        // falls through to the value itself.
        if (actualType.IsClass && (flags & SerializeOptions.WithNullMarkers) != 0)
        {
            if (value == null)
            {
                ixviro.WriteBytes(new byte[1]);
                return;
            }
            ixviro.WriteBytes(new byte[] { 1 });
        }

        // Without markers, a null string is written as "" (four zero bytes) and a null byte array
        // as empty, so both read back as empty; a null of any other type throws.
        if (value == null)
        {
            if (actualType == typeof(string))
                value = "";
            else if (actualType == typeof(byte[]))
                value = new byte[] { };
            else
                throw new Exception("Could not obtain default value for the null field of type " + actualType);
        }

        string str = value as string;
        if (str != null)
        {
            WriteString(ixviro, str);
            return;
        }

        // These checks look at the runtime type of the value, while the Nullable, class-marker and
        // enum checks use the declared type.
        if (value is int)
        {
            var ival = (int)value;
            ixviro.WriteBytes(BitConverter.GetBytes(ival));
            return;
        }

        if (value is uint)
        {
            var ival = (uint)value;
            ixviro.WriteBytes(BitConverter.GetBytes(ival));
            return;
        }

        if (value is ulong)
        {
            var ival = (ulong)value;
            ixviro.WriteBytes(BitConverter.GetBytes(ival));
            return;
        }

        if (value is long)
        {
            var ival = (long)value;
            ixviro.WriteBytes(BitConverter.GetBytes(ival));
            return;
        }

        if (value is bool)
        {
            var ival = (bool)value;
            ixviro.WriteBytes(new byte[] { (byte)(ival ? 1 : 0) });
            return;
        }

        if (value is byte)
        {
            ixviro.WriteBytes(new byte[] { (byte)value });
            return;
        }

        if (actualType.IsEnum)
        {
            ixviro.WriteBytes(BitConverter.GetBytes(Convert.ToInt32(value)));
            return;
        }

        // Byte arrays are handled before general arrays so they are written as raw bytes, which
        // matches the reader's single block copy.
        var ba = value as byte[];
        if (ba != null)
        {
            int size = ba.Length;
            ixviro.WriteBytes(BitConverter.GetBytes(size));
            ixviro.WriteBytes(ba);
            return;
        }

        Array array = value as Array;
        if (array != null)
        {
            int size = array.Length;
            // Elements are written with the declared element type, which decides whether each one
            // gets a class marker.
            Type t = actualType.GetElementType();
            ixviro.WriteBytes(BitConverter.GetBytes(size));
            for (int i = 0; i < size; i++)
                WriteValue(ixviro, array.GetValue(i), thisAssembly, t, flags);

            return;
        }


        // Static fields are skipped; the fields are written in GetFields order, recursively, with
        // their declared types.
        if (actualType.Assembly == thisAssembly || actualType.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
        {
            foreach (FieldInfo fi in actualType.GetFields())
            {
                if (fi.IsStatic)
                    continue;

                WriteValue(ixviro, fi.GetValue(value), thisAssembly, fi.FieldType, flags);
            }

            return;
        }


        throw new Exception("Unsupported type: " + actualType.ToString());
    }

    /// <summary>
    /// obj must not be null, because its runtime type is taken first, and that type's assembly
    /// becomes the assembly rule for all nested values.
    /// </summary>
    public static byte[] Serialize(object obj, SerializeOptions flags = SerializeOptions.None)
    {
        using (System.IO.MemoryStream ixviro = new System.IO.MemoryStream())
        {
            var t = obj.GetType();
            WriteValue(ixviro, obj, t.Assembly, t, flags);
            return ixviro.ToArray();
        }
    }

    [Flags]
    public enum SerializeOptions
    {
        None = 0,
        /// <summary>
        /// If set, each class value is preceded by one byte that tells null values apart from non-null ones.
        /// </summary>
        WithNullMarkers = 1,   
    }
}

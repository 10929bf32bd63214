using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Writes a class with sequential layout (an ELF header, section header, program header or
/// symbol) as it is stored in a little-endian file: its public fields in declaration order, a
/// byte array field padded to the length its MarshalAs attribute gives.
/// </summary>
public static class StructSerializer
{
	public static byte[] ToBytes(object item)
	{
		var result = new List<byte>();
		foreach (var field in item.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken))
		{
			object value = field.GetValue(item);
			if (value is byte[] bytes)
			{
				var padded = new byte[field.GetCustomAttribute<MarshalAsAttribute>().SizeConst];
				Array.Copy(bytes, padded, Math.Min(bytes.Length, padded.Length));
				result.AddRange(padded);
			}
			else if (value is byte b)
				result.Add(b);
			else if (value is ushort u16)
				result.AddRange(BitConverter.GetBytes(u16));
			else if (value is uint u32)
				result.AddRange(BitConverter.GetBytes(u32));
			else if (value is ulong u64)
				result.AddRange(BitConverter.GetBytes(u64));
			else
				throw new NotSupportedException("Unsupported ELF field type: " + field.FieldType);
		}
		return result.ToArray();
	}
}

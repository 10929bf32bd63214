/*
 * Decodes 32-bit section header and symbol entries from raw bytes field by field, in host byte
 * order. Other item types get null.
 */
using System;

internal static class ElfReaderFactory
{
	public static IPayloadReader GetReader(Type itemType)
	{
		if (itemType == typeof(ELFSectionEntry32))
			return new SectionHeader32Reader();
		if (itemType == typeof(ELFSymbol32))
			return new Symbol32Reader();
		return null;
	}

	/// <summary>
	/// Reads the ten 4-byte fields of a 40-byte entry in order.
	/// </summary>
	private class SectionHeader32Reader : IPayloadReader
	{
		public object ReadObject(byte[] data, int pointer)
		{
			return new ELFSectionEntry32()
			{
				sh_name = BitConverter.ToUInt32(data, pointer),
				sh_type = BitConverter.ToUInt32(data, pointer + 4),
				sh_flags = BitConverter.ToUInt32(data, pointer + 8),
				sh_addr = BitConverter.ToUInt32(data, pointer + 12),
				sh_offset = BitConverter.ToUInt32(data, pointer + 16),
				sh_size = BitConverter.ToUInt32(data, pointer + 20),
				sh_link = BitConverter.ToUInt32(data, pointer + 24),
				sh_info = BitConverter.ToUInt32(data, pointer + 28),
				sh_addralign = BitConverter.ToUInt32(data, pointer + 32),
				sh_entsize = BitConverter.ToUInt32(data, pointer + 36),
			};
		}

		public int Position
		{
			// The 40 bytes covered by the fields read above.
			get { return 40; }
		}
	}

	/// <summary>
	/// Reads three 4-byte fields, two single bytes and a 2-byte section index, 16 bytes in all.
	/// </summary>
	private class Symbol32Reader : IPayloadReader
	{
		public object ReadObject(byte[] data, int pointer)
		{
			return new ELFSymbol32()
			{
				st_name = BitConverter.ToUInt32(data, pointer),
				st_value = BitConverter.ToUInt32(data, pointer + 4),
				st_size = BitConverter.ToUInt32(data, pointer + 8),
				st_info = data[pointer + 12],
				st_other = data[pointer + 13],
				st_shndx = BitConverter.ToUInt16(data, pointer + 14),
			};
		}

		public int Position
		{
			get { return 16; }
		}
	}
}

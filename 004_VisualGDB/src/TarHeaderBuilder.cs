using System;
using System.Text;

/// <summary>
/// Builds the 512-byte headers of a tar stream (POSIX ustar, read by GNU tar and busybox) for the
/// files and directories that the SSH upload writes into a remote "tar -x".
/// </summary>
internal class TarHeaderBuilder
{
	const int BlockSize = 512;

	/// <param name="excludes">The patterns of the upload's static filter; the headers do not depend on them.</param>
	public TarHeaderBuilder(string[] excludes)
	{
	}

	/// <summary>
	/// The header of one entry: a directory (size 0) or a regular file of the given size, or a
	/// symbolic link when linkTarget is given. padding is the number of zero bytes that must follow
	/// the file's data to fill its last block. A path too long for the ustar name and prefix fields
	/// gets a GNU long-name entry in front of the header (files only).
	/// </summary>
	public byte[] CreateHeader(string path, bool isDirectory, long size, DateTime modified, out int padding, string linkTarget)
	{
		path = path.Replace('\\', '/');
		if (isDirectory && !path.EndsWith("/"))
			path += "/";
		if (isDirectory || linkTarget != null)
			size = 0;
		padding = (int)((BlockSize - size % BlockSize) % BlockSize);

		byte[] nameBytes = Encoding.UTF8.GetBytes(path);
		byte[] name, prefix;
		if (!SplitName(nameBytes, out name, out prefix))
		{
			if (isDirectory)
				throw new Exception("Directory name too long for a tar header: " + path);
			// GNU long name: an entry named ././@LongLink whose data is the NUL-terminated path,
			// followed by the real header that carries the truncated name.
			byte[] longName = new byte[nameBytes.Length + 1];
			Array.Copy(nameBytes, longName, nameBytes.Length);
			int dataBlocks = (longName.Length + BlockSize - 1) / BlockSize;
			byte[] result = new byte[BlockSize * (2 + dataBlocks)];
			WriteHeader(result, 0, Encoding.ASCII.GetBytes("././@LongLink"), null, longName.Length, DateTime.UtcNow, 'L', null);
			Array.Copy(longName, 0, result, BlockSize, longName.Length);
			byte[] truncated = new byte[100];
			Array.Copy(nameBytes, truncated, 100);
			WriteHeader(result, BlockSize * (1 + dataBlocks), truncated, null, size, modified, TypeFlag(isDirectory, linkTarget), linkTarget);
			return result;
		}

		byte[] header = new byte[BlockSize];
		WriteHeader(header, 0, name, prefix, size, modified, TypeFlag(isDirectory, linkTarget), linkTarget);
		return header;
	}

	static char TypeFlag(bool isDirectory, string linkTarget)
	{
		if (isDirectory)
			return '5';
		return linkTarget != null ? '2' : '0';
	}

	/// <summary>
	/// ustar keeps up to 100 bytes of the name and up to 155 bytes of the directories before it,
	/// split at a slash.
	/// </summary>
	static bool SplitName(byte[] path, out byte[] name, out byte[] prefix)
	{
		prefix = null;
		name = path;
		if (path.Length <= 100)
			return true;
		// The trailing slash of a directory belongs to the name part.
		for (int i = Math.Min(155, path.Length - 2); i > 0; i--)
		{
			if (path[i] != '/' || path.Length - i - 1 > 100)
				continue;
			prefix = new byte[i];
			Array.Copy(path, prefix, i);
			name = new byte[path.Length - i - 1];
			Array.Copy(path, i + 1, name, 0, name.Length);
			return true;
		}
		return false;
	}

	static void WriteHeader(byte[] block, int offset, byte[] name, byte[] prefix, long size, DateTime modified, char typeFlag, string linkTarget)
	{
		Array.Copy(name, 0, block, offset, Math.Min(name.Length, 100));
		WriteOctal(block, offset + 100, 8, typeFlag == '5' ? 0x1ed : 0x1a4);
		WriteOctal(block, offset + 108, 8, 0);
		WriteOctal(block, offset + 116, 8, 0);
		WriteSize(block, offset + 124, size);
		long seconds = (long)(modified.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		WriteOctal(block, offset + 136, 12, Math.Max(seconds, 0));
		block[offset + 156] = (byte)typeFlag;
		if (linkTarget != null)
		{
			byte[] link = Encoding.UTF8.GetBytes(linkTarget);
			Array.Copy(link, 0, block, offset + 157, Math.Min(link.Length, 100));
		}
		Encoding.ASCII.GetBytes("ustar\0").CopyTo(block, offset + 257);
		Encoding.ASCII.GetBytes("00").CopyTo(block, offset + 263);
		if (prefix != null)
			Array.Copy(prefix, 0, block, offset + 345, prefix.Length);

		// The checksum is the sum of all header bytes with its own field taken as spaces.
		for (int i = 148; i < 156; i++)
			block[offset + i] = (byte)' ';
		long checksum = 0;
		for (int i = 0; i < BlockSize; i++)
			checksum += block[offset + i];
		WriteOctal(block, offset + 148, 7, checksum);
		block[offset + 155] = (byte)' ';
	}

	/// <summary>
	/// A NUL-terminated octal number filling the field; sizes of 8 GiB and more, which do not fit
	/// in 11 octal digits, use the base-256 form.
	/// </summary>
	static void WriteSize(byte[] block, int offset, long size)
	{
		if (size < 0x200000000L)
		{
			WriteOctal(block, offset, 12, size);
			return;
		}
		for (int i = 11; i > 0; i--)
		{
			block[offset + i] = (byte)size;
			size >>= 8;
		}
		block[offset] = 0x80;
	}

	static void WriteOctal(byte[] block, int offset, int fieldLength, long value)
	{
		string text = Convert.ToString(value, 8).PadLeft(fieldLength - 1, '0');
		Encoding.ASCII.GetBytes(text, 0, fieldLength - 1, block, offset);
		block[offset + fieldLength - 1] = 0;
	}
}

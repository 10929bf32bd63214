using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace MeldeTia.Tools
{
	/// <summary>
	/// A block of memory shared between processes under a name: a named mapping on Windows, a
	/// mapped file of that name in the temporary directory elsewhere (Mono has no named mappings).
	/// </summary>
	public class SharedMemoryBlock : IDisposable
	{
		readonly MemoryMappedFile _file;
		readonly MemoryMappedViewAccessor _view;
		readonly int _length;

		/// <summary>
		/// Creates the block (create = true) or opens the one another process created; size is the
		/// size of a new block.
		/// </summary>
		public SharedMemoryBlock(string name, int size, bool create)
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				_file = create ? MemoryMappedFile.CreateNew(name, size) : MemoryMappedFile.OpenExisting(name);
			else
			{
				string path = BackingFile(name);
				if (create)
					_file = MemoryMappedFile.CreateFromFile(path, FileMode.Create, null, size, MemoryMappedFileAccess.ReadWrite);
				else
				{
					if (!File.Exists(path))
						throw new FileNotFoundException("No shared memory block named " + name, path);
					_file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
				}
			}
			_view = _file.CreateViewAccessor();
			_length = (int)_view.Capacity;
		}

		internal static string BackingFile(string name) => Path.Combine(Path.GetTempPath(), name + ".shm");

		/// <summary>
		/// The size of the block; a named mapping reports it rounded up to whole pages.
		/// </summary>
		public int LengthInBytes => _length;

		public byte[] ReadData(int offset, int length)
		{
			if (offset < 0 || length < 0 || offset + length > _length)
				throw new ArgumentOutOfRangeException(nameof(length));
			byte[] result = new byte[length];
			_view.ReadArray(offset, result, 0, length);
			return result;
		}

		/// <summary>
		/// Writes count bytes of data from dataOffset on (-1: all that follow) at offset.
		/// </summary>
		public void WriteData(int offset, byte[] data, int dataOffset, int count)
		{
			if (count == -1)
				count = data.Length - dataOffset;
			if (offset < 0 || count < 0 || offset + count > _length)
				throw new ArgumentOutOfRangeException(nameof(count));
			_view.WriteArray(offset, data, dataOffset, count);
			_view.Flush();
		}

		public void Dispose()
		{
			_view.Dispose();
			_file.Dispose();
		}
	}
}

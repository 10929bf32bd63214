/*
 * Serializes a tree of dump nodes into one byte array by reading target memory. Serialize calls
 * WriteNode for each root with the address ulong.MaxValue and one shared 8-byte scratch buffer.
 * WriteNode resolves the node's address from its disposition, and WriteNodeData writes the node's
 * own bytes followed by its children's. Children receive the parent's resolved address, so an
 * offset disposition on a child is relative to its parent. Any failed or short read throws and
 * aborts the whole dump.
 */
using System;
using System.IO;
using MeldeTia.Tools;

public class MemoryDumpSerializer
{
	private MemoryReader _Memory;
	private readonly ReadSettings _Settings;

	public MemoryDumpSerializer(MemoryReader memory, ReadSettings settings)
	{
		_Memory = memory;
		_Settings = settings;
	}

	private void WriteNodeData(DumpNode node, ulong address, Stream stream, byte[] buffer)
	{
		// A node without a layout writes no bytes of its own, only its children.
		if (node.Descriptor?.Layout != null)
		{
			var fixedLayout = node.Descriptor.Layout as DataLayout.FixedSizeLayout;
			if (fixedLayout != null)
			{
				byte[] data = new byte[fixedLayout.Size];
				// A partial read is treated as failure, so each fixed-size field always
				// contributes exactly Size bytes.
				if (_Memory.ReadMemory(address, data, 0, data.Length) != data.Length)
					throw new Exception(string.Format("Failed to read memory at 0x{0:x8}", address));
				stream.Write(data, 0, data.Length);
			}
			else
			{
				var stringLayout = node.Descriptor.Layout as DataLayout.NullTerminatedLayout;
				if (stringLayout != null)
				{
					int maxLength = stringLayout.MaxLength;
					// A negative limit means the limit comes from the read settings.
					if (maxLength < 0)
						maxLength = _Settings.MaxStringLength;

					for (uint offset = 0; ; offset++)
					{
						// The output is always zero-terminated: with a limit of 3 and memory
						// "abcd", the bytes 'a', 'b', 'c', 0 are written.
						if (offset == maxLength)
						{
							buffer[0] = 0;
							stream.Write(buffer, 0, 1);
							break;
						}

						if (_Memory.ReadMemory(address + offset, buffer, 0, 1) != 1)
							throw new Exception(string.Format("Failed to read memory at 0x{0:x8}", address + offset));

						stream.Write(buffer, 0, 1);
						// The terminating zero has already been written, so the loop ends right
						// after copying it.
						if (buffer[0] == 0)
							break;
					}
				}
				else
					throw new Exception(string.Format("{0} has an unsupported layout: {1}", node, node.Descriptor.Layout));
			}
		}

		foreach (DumpNode child in node.Children.EnsureNotNull())
			WriteNode(child, address, stream, buffer);
	}

	private void WriteNode(DumpNode node, ulong address, Stream stream, byte[] buffer)
	{
		if (node.Descriptor?.Disposition == null)
		{
			WriteNodeData(node, address, stream, buffer);
			return;
		}

		var array = node.Descriptor.Disposition as TraceOperand.ArrayOperand;
		if (array != null)
		{
			// Each element gets its data and children written at base + i * Stride; for example,
			// with Stride 4 the elements are at base, base+4, base+8.
			for (uint i = 0; i < array.Count; i++)
				WriteNodeData(node, address + i * array.Stride, stream, buffer);
			return;
		}

		var offset = node.Descriptor.Disposition as TraceOperand.OffsetOperand;
		if (offset != null)
		{
			WriteNodeData(node, address + offset.Offset, stream, buffer);
			return;
		}

		var constant = node.Descriptor.Disposition as TraceOperand.ConstantOperand;
		if (constant != null)
		{
			// A constant is an absolute address and ignores the inherited one.
			WriteNodeData(node, constant.Value, stream, buffer);
			return;
		}

		if (node.Descriptor.Disposition is TraceOperand.PointerOperand)
		{
			if (_Memory.ReadMemory(address, buffer, 0, _Settings.PointerSize) != _Settings.PointerSize)
				throw new Exception(string.Format("Failed to read pointer at 0x{0:x8}", address));
			// The bytes read at the current address become the target address for the node's data.
			WriteNodeData(node, BitConverter.ToUInt64(buffer, 0), stream, buffer);
			return;
		}

		throw new Exception("Unknown node disposition: " + node.Descriptor.Disposition?.ToString());
	}

	public byte[] Serialize(DumpNode[] nodes)
	{
		MemoryStream stream = new MemoryStream();
		foreach (DumpNode node in nodes)
			WriteNode(node, ulong.MaxValue, stream, new byte[8]);
		return stream.ToArray();
	}
}

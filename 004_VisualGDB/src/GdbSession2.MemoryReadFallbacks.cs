/*
 * Reads a block of target memory as a byte array in one of two ways. ReadMemory sends the MI
 * -data-read-memory command and parses the structured reply. ReadMemoryWithExamine sends the
 * console examine command and parses its text output line by line. Both report failure by
 * returning null, and neither keeps state between calls.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;

public partial class GdbSession2 : GdbSession
{
	private byte[] ReadMemoryWithExamine(ulong address, int size)
	{
		try
		{
			CommandResult result = ExecuteCommandFormat("x/{0}xb 0x{1:x}", new object[] { size, address });
			if (result == null || result.ConsoleOutput == null)
				return null;
			// Tracks the next byte's address; any line starting elsewhere is skipped, so only
			// bytes contiguous from the start are kept.
			ulong expectedAddress = address;
			List<byte> rv = new List<byte>();
			foreach (string l in result.ConsoleOutput)
			{
				int idx = l.IndexOf(":\t");
				if (idx == -1)
					continue;
				// The address ends at a space before ":\t" (for "0x1000 <sym>:\t0x01" it is
				// "0x1000"), otherwise at the colon.
				int idx2 = l.IndexOf(' ');
				if (idx2 == -1 || idx2 > idx)
					idx2 = idx;
				ulong thisAddress;
				if (GDBController.GDBWorkaroundDatabase.ParseAddr(l.Substring(0, idx2), out thisAddress))
				{
					if (thisAddress != expectedAddress)
						continue;
					string[] parts = l.Substring(idx + 1).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < parts.Length; i++)
					{
						string s = parts[i];
						byte b;
						if (s.StartsWith("0x"))
						{
							// A token that is not a byte ends this line, and the rest of its
							// tokens are dropped.
							if (!byte.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out b))
								break;
						}
						else
						{
							if (!byte.TryParse(s, out b))
								break;
						}
						expectedAddress++;
						rv.Add(b);
					}
				}
			}

			// No bytes parsed counts as failure.
			if (rv.Count == 0)
				return null;

			return rv.ToArray();
		}
		catch (Exception)
		{
			return null;
		}
	}

	private byte[] ReadMemory(ulong address, int size)
	{
		// Asks for one row of size columns, each one byte wide.
		MiOutput.MiResponse result = ExecuteDoneCommand(string.Format("-data-read-memory 0x{0:x} x 1 1 {1}", address, size), default(CommandOptions2));
		if (result == null)
			return null;

		IEnumerable<MiOutput.MiValue> memoryRecords = result.Results.GetList("memory");
		if (memoryRecords == null)
			return null;

		IEnumerable<MiOutput.MiValue> dataRecords = null;
		// Only the first tuple in the memory list is read.
		foreach (MiOutput.MiValue l in memoryRecords)
		{
			if (l is MiOutput.MiTuple)
			{
				dataRecords = (l as MiOutput.MiTuple).GetList("data");
				break;
			}
		}

		if (dataRecords == null)
			return null;

		List<byte> rv = new List<byte>();
		foreach (MiOutput.MiValue l in dataRecords)
		{
			string hexData = l.AsString();
			// One bad item fails the whole read, unlike the examine path, which keeps the bytes it
			// parsed.
			if (hexData == null)
				return null;
			else if (!hexData.StartsWith("0x"))
				return null;
			else
			{
				byte b;
				if (!byte.TryParse(hexData.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out b))
					return null;
				rv.Add(b);
			}
		}

		return rv.ToArray();
	}
}

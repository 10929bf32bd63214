/*
 * Reads target memory through GDB in one of two ways: parsing the console output of an x (examine)
 * command, or querying the MI -data-read-memory command. Both return a byte array, or null when
 * the reply is missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public partial class GdbSession : GdbDebugger
{
	byte[] ReadMemoryViaExamine(UInt64 addr, int len)
	{
		try
		{
			var reply = ConsoleCommand("x/{0}xb 0x{1:x}", len, addr);
			if (reply == null || reply.m_Lines == null)
				return null;

			UInt64 Cur = addr;
			var rs = new List<byte>();
			foreach (var line in reply.m_Lines)
			{
				int idx = line.IndexOf(":\t");
				if (idx == -1)
					continue;
				// The address ends at the first space if it comes before the colon, as in "0x1000
				// <main>:", otherwise at the colon.
				int idx2 = line.IndexOf(' ');
				if (idx2 == -1 || idx2 > idx)
					idx2 = idx;

				UInt64 LineAddr;
				// Each line must start exactly where the previous one ended, so a gap rejects the
				// whole read.
				if(!GDBController.GDBWorkaroundDatabase.ParseAddr(line.Substring(0, idx2), out LineAddr) || LineAddr != Cur)
					return null;

				var bytes = line.Substring(idx + 1).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

				for (int i = 0; i < bytes.Length; i++)
				{
					string src = bytes[i];
					byte val;
					if (src.StartsWith("0x"))
					{
						// An unparsable hex token is skipped without advancing Cur.
						if (!byte.TryParse(src.Substring(2), NumberStyles.HexNumber, null, out val))
							continue;
					}
					else if (!byte.TryParse(src, out val))
						return null;

					Cur++;
					rs.Add(val);
				}
			}

			if (rs.Count == 0)
				return null;

			return rs.ToArray();
		}
		catch (Exception)
		{
			return null;
		}
	}

	byte[] ReadMemoryViaMi(UInt64 addr, int len)
	{
		// Asks for hex words of size 1, in one row of len columns.
		var reply = ConsoleCommandReturningMIOutput("-data-read-memory 0x{0:x} x 1 1 {1}", addr, len);

		if (reply == null)
			return null;

		var memNode = reply.Results.FindChildren("memory");
		if (memNode == null)
			return null;

		IEnumerable<MiOutput.MiValue> data = null;
		foreach (var n in memNode)
			if (n is MiOutput.MiTuple)
			{
				data = (n as MiOutput.MiTuple).FindChildren("data");
				break;
			}

		if (data == null)
			return null;

		List<byte> rs = new List<byte>();

		foreach (var d in data)
		{
			var str = d.EvaluateAsString();
			if (str == null)
				return null;
			if (!str.StartsWith("0x"))
				return null;

			byte val;
			// Any bad token fails the whole read.
			if (!byte.TryParse(str.Substring(2), NumberStyles.AllowHexSpecifier, null, out val))
				return null;

			rs.Add(val);
		}

		return rs.ToArray();
	}

}

/*
 * Builds expressions over a byte array with fixups. The constructor keys each fixup by its a value
 * and keeps the largest d as Size. Advance moves the reader index together with the base builder.
 * GetSlice starts at the current index plus an offset, unless a fixup is keyed there.
 */
using System;
using System.Collections.Generic;

public abstract partial class ExpressionBuilder
{
	public class RelocatedExpressionBuilder : ExpressionBuilder
	{
		ByteReader Reader;
		int Size;
		Dictionary<int, FixupEntry> Payloads;

		public RelocatedExpressionBuilder(byte[] data, FixupEntry[] fixups)
		{
			Reader = new ByteReader(data, 0, -1);
			foreach (var t in MeldeTia.Tools.DataExtensions.EnsureNotNull(fixups))
			{
				Size = Math.Max(Size, t.d);
				if (Payloads == null)
					Payloads = new System.Collections.Generic.Dictionary<int, FixupEntry>();
				Payloads[t.a] = t;
			}
		}
		public override List<Operation> Operations
		{
			get { return null; }
		}
		public override void Advance(uint size)
		{
			base.Advance(size);
			Reader.i += (int)size;
		}
		public ExpressionSlice GetSlice(int ofs = 0)
		{
			var idx = Reader.i + ofs;
			FixupEntry t;
			// A fixup at that index redirects the slice to data length minus its d; with 100 bytes
			// and d of 12, the slice starts at 88.
			if (Payloads != null && Payloads.TryGetValue(idx, out t))
				return new ExpressionSlice(Reader.u, Reader.u.Length - t.d);
			return new ExpressionSlice(Reader.u, idx);
		}
	}
}

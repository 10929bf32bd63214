using System.Collections.Generic;

public partial class DisassemblyView
{
	private partial class DisassemblyLine
	{
		public DisassemblyLine(DisassemblyView owner, LineCache cache, int lineNumber)
		{
			this.owner = owner;
			this.cache = cache;
			m_Tokens = new List<TokenMark>();
			SetLineNumber(lineNumber);
		}

		/// <summary>
		/// Line 0 is the cache's head; lines above it have negative numbers.
		/// </summary>
		internal void SetLineNumber(int lineNumber)
		{
			LineNumber = lineNumber;
			base.LineNumber = lineNumber;
		}

		/// <summary>
		/// The address and the instruction, as the line is shown.
		/// </summary>
		public string DisplayText => DisplayNumber + ": " + (Text ?? "");
	}
}

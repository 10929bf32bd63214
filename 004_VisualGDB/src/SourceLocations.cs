/*
 * Records a file name with a zero-based line index and formats it as a short file:line label.
 */
using System;

public static class SourceLocations
{
	public struct SourceLocation
	{
		public string fileName;
		public int lineIndex;

		public SourceLocation(string fileName, int lineIndex)
		{
			this.fileName = fileName;
			this.lineIndex = lineIndex;
		}

		public bool HasFile
		{
			get
			{
				return fileName != null;
			}
		}

		public override string ToString()
		{
			if(fileName == null)
				return "(unknown)";
			// Keeps only the part after the last slash or backslash and shows the line one-based,
			// so 'src/a.c' with index 9 prints 'a.c:10'.
			int offset = fileName.LastIndexOfAny(new[] { '\\', '/' });
			if(offset == -1)
				return string.Format("{0}:{1}", fileName, lineIndex + 1);
			return string.Format("{0}:{1}", fileName.Substring(offset + 1), lineIndex + 1);
		}
	}
}

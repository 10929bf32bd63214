namespace Dravidor.Build.Tasks
{
	/// <summary>
	/// What the compile step shares with the link and include-directory tasks: the kind of
	/// toolchain the tools belong to, how each kind takes a response file, and the form of a
	/// Windows path.
	/// </summary>
	public static class GCCCompile
	{
		public enum ToolSubtype
		{
			GNU,
			KeilOther,
			IAR,
			CXSTM8,
		}

		/// <summary>
		/// GNU tools and armclang read "@file", the Keil linker "--via file", IAR tools "-f file";
		/// the Cosmic tools take no response file, so "-" has the arguments passed inline.
		/// </summary>
		public static string GetResponseFilePrefix(ToolSubtype subtype)
		{
			switch (subtype)
			{
				case ToolSubtype.KeilOther:
					return "--via ";
				case ToolSubtype.IAR:
					return "-f ";
				case ToolSubtype.CXSTM8:
					return "-";
				default:
					return "@";
			}
		}

		/// <summary>
		/// "C:\dir", "c:/dir" and "\\server\share" are Windows paths; "/usr/include" and "inc" are
		/// not.
		/// </summary>
		public static bool IsWin32StylePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
				return true;
			return path.StartsWith("\\\\");
		}
	}
}

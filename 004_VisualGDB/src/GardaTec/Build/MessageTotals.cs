using System.Collections.Generic;
using ZalmeZa.Parsing.BuildLog;

namespace GardaTec.Build
{
	/// <summary>
	/// The number of errors, warnings and notes of a group of build messages.
	/// </summary>
	public struct MessageTotals
	{
		public int Errors, Warnings, Notes;

		public void Add(ParsedBuildMessageType type)
		{
			switch (type)
			{
				case ParsedBuildMessageType.Error:
					Errors++;
					break;
				case ParsedBuildMessageType.Warning:
					Warnings++;
					break;
				default:
					Notes++;
					break;
			}
		}

		/// <summary>
		/// "2 errors, 1 warning": kinds with no messages are left out unless includeZeros is set;
		/// "" when nothing is counted.
		/// </summary>
		public string ToString(bool includeZeros)
		{
			var parts = new List<string>();
			if (includeZeros || Errors > 0)
				parts.Add(KeyValueSplitter.FormatCount(Errors, "error", KeyValueSplitter.LocalizationKey.Plural));
			if (includeZeros || Warnings > 0)
				parts.Add(KeyValueSplitter.FormatCount(Warnings, "warning", KeyValueSplitter.LocalizationKey.Plural));
			if (includeZeros || Notes > 0)
				parts.Add(KeyValueSplitter.FormatCount(Notes, "message", KeyValueSplitter.LocalizationKey.Plural));
			return string.Join(", ", parts);
		}
	}
}

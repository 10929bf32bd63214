/*
 * Joins a detected tool-name prefix and file extension around a tool name.
 */
using ZalmeZa;
using ZalmeZa.Commands;
using BSPEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using CppProjectEngine;

namespace VisualGDB.Backend.NewToolchainEngine
{
	public struct DetectedToolchainPrefix
	{
		public DetectedToolchainPrefix(string prefix, string extension) { Prefix = prefix; Extension = extension; }

		public bool IsValid { get { return Prefix != null; } }

		public string Prefix;
		public string Extension;

		/// <summary>
		/// Null parts concatenate as empty strings. For example, prefix "arm-none-eabi-", extension
		/// ".exe" and tool "gcc" give "arm-none-eabi-gcc.exe".
		/// </summary>
		public string FormatToolName(string tool)
		{
			return Prefix + tool + Extension;
		}
	}
}

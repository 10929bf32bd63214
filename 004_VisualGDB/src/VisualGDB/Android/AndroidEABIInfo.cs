/*
 * Pairs a SerializableRegexNocase pattern with an array of folder names.
 */
using Dravidor;
using MeldeTia;
using System.Text.RegularExpressions;


namespace VisualGDB.Android
{
	public struct AndroidEABIInfo
	{
		public SerializableRegexNocase Regex;
		public string[] FolderNames;
	}
}

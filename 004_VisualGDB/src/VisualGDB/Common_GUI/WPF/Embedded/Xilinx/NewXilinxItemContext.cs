/*
 * Lists the kinds of new Xilinx item and defines a struct that pairs a kind with platform, system,
 * domain and ELF file fields.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	public enum NewXilinxItemType
	{
		/// <summary>
		/// Invalid is the first member, so it has the value zero and a default context reads as
		/// Invalid.
		/// </summary>
		Invalid,
		Platform,
		Domain,
		App,
		StaticLibrary,
		ExternalApp,
	}


	public struct NewXilinxItemContext
	{
		public NewXilinxItemType Type;
		public string Platform;
		public string System;
		public ParsedVitisWorkspace.Domain Domain;
		public string ELFFile;
	}
}

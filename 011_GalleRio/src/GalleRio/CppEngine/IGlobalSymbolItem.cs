using System;
using System.Collections.Generic;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Item exposed by global symbol lookup dialog (IGlobalSymbolLookup)
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude=true, ApplyToMembers=true)]
	public interface IGlobalSymbolItem
	{
		/// <summary>
		/// Name of the item to display in the list
		/// </summary>
		string Name{get;}
		/// <summary>
		/// Icon of the item to be displayed in the list
		/// </summary>
		GlobalSymbolIcon Icon{get;}
		/// <summary>
		/// Gets source file and line for the item
		/// </summary>
		/// <param name="file"></param>
		/// <param name="line"></param>
		/// <returns></returns>
		bool GetDefinitionLocation(out string file, out int line);
	}
	/// <summary>
	/// List of icons displayed in the global symbol lookup dialog
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude=true, ApplyToMembers=true)]
	public enum GlobalSymbolIcon
	{
		/// <summary>
		/// Values are fixed explicitly because the engine and the extension share this enum across
		/// a boundary; renumbering or reordering breaks icons already mapped on either side. None
		/// is zero, so an unset icon defaults to it.
		/// </summary>
		None=0,
		Template=1,
		Field=2,
		Method=3,
		Type=4
	}
}

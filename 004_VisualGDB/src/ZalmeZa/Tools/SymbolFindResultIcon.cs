/*
 * Icons for symbol reference search results in the Symbols/References set, which tell writes,
 * declarations, calls, sizeof and address-of uses, type conversions and macros apart.
 */
using BSPEngine;
using Dravidor;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.GUI;
using ZalmeZa.Parsing.SemanticOutline;
using System.Collections.Immutable;
using System.Drawing;
using System.Management.Instrumentation;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeZa.Tools
{
	[MeldeTia.Settings.IconEnum("Symbols/References", 16)]
	public enum SymbolFindResultIcon
	{
		None, Write, Declaration, Call, Sizeof, AddressOf, TypeConversion, VariableDeclaration, Size, Macro, Unknown,
	}
}

/*
 * Defines a by-name ELF symbol reference and the results of a hookability check, where each
 * unhookable value names the reason hooking is refused.
 */
using Dravidor;
using MeldeTia;
using ZalmeZa.Editor;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanlaLix.Logic
{
	public struct ELFSymbolReference
	{
		public string SymbolName;
	}

	public enum HookabilityStatus
	{
		Hookable,
		UnhookableEntryPoint,
		UnhookableNoRelocations,
		UnhookableReservedName,
		UnhookableNonThumb,
	}
}

using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A 32-bit FNV-1a hash over the UTF-16 code units of a string.
/// </summary>
internal sealed class Fnv1aHasher
{
	/// <summary>
	/// A null string hashes to 0. An empty string hashes to the offset basis 2166136261, so null
	/// and empty give different results.
	/// </summary>
	internal static uint ComputeHash(string text)
	{
		uint hash = 0u;
		if (text != null)
		{
			hash = 2166136261u;
			for (int i = 0; i < text.Length; i++)
			{
				// Each whole 16-bit char is XORed in, not its individual bytes. For non-ASCII text
				// this gives a different value than byte-wise FNV-1a over an encoded form. The
				// multiply wraps modulo 2^32 in the default unchecked context.
				hash = (text[i] ^ hash) * 16777619u;
			}
		}
		return hash;
	}
}

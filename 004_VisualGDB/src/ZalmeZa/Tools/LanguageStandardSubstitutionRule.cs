/*
 * Maps a language standard year to the one that replaces it, with both years held as strings, so
 * that an old year can be swapped for its newer substitute.
 */
using BSPEngine;
using BSPGenerator;
using Dravidor;
using Dravidor.Configuration;
using Dravidor.Misc;
using Dravidor.Templates;
using ZalmeZa.Core.Settings;
using ZalmeZa.GUI;
using ZalmeZa.Parsing.SemanticOutline;
using System.Runtime.Serialization.Json;
using VendorSDKManager;
using VendorSDKManager.BSPBased;

namespace ZalmeZa.Tools
{
	public struct LanguageStandardSubstitutionRule
	{
		public string OldStandardYear;
		public string NewStandardYear;
	}
}

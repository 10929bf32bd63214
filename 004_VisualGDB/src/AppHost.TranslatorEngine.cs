public static partial class AppHost
{
	static BspRulesProvider s_TranslatorEngine;
	static readonly object s_TranslatorEngineLock = new object();

	/// <summary>
	/// The translators of vendors' device configuration tools (smart configurators), with the rules
	/// of BSPTranslators.xml; their settings are chunks of the user's preferences. Made on first use.
	/// </summary>
	internal static BspRulesProvider TranslatorEngine
	{
		get
		{
			lock (s_TranslatorEngineLock)
				return s_TranslatorEngine ?? (s_TranslatorEngine = new BspRulesProvider(KnownDataFiles.BSPTranslators, Preferences));
		}
	}
}

using Microsoft.Win32;

namespace CppProjectEngine.Settings
{
    /// <summary>
    /// Reads the code-assistance settings back from the key that CppLanguageServiceSettings.Save
    /// writes; values that are not stored keep their defaults.
    /// </summary>
    public static class CppLanguageServiceSettingsLoader
    {
        public const string RegistryPath = "SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine";

        public static CppLanguageServiceSettings Load()
        {
            var settings = new CppLanguageServiceSettings();
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                RegistryPersistence.LoadFromRegistry(settings, key, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
            return settings;
        }
    }
}

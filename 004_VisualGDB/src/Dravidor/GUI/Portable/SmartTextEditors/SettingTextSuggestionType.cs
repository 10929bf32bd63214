/*
 * Sources of setting text suggestions: variables, environment, files, folders, static, dynamic.
 */
namespace Dravidor.GUI.Portable.SmartTextEditors
{
    public enum SettingTextSuggestionType
    {
        Variable,
        EnvVariable,
        File,
        Folder,
        StaticVariable,
        DynamicVariable,
    }
}

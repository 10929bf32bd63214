/*
 * A single project configuration: name and platform, output directory, macro expansion, custom
 * properties by ruleset, conversion to Makefile or MSBuild form, design-time builds and change
 * notification. ConditionalSetting pairs a configuration name with a setting name and value.
 */
using System;

namespace VisualGDB.Interfaces.Plugins
{
    public struct ConditionalSetting
    {
        public string ConfigurationName;
        public string SettingName;
        public string SettingValue;
    }

    public interface IVCConfiguration
    {
        void Remove();
        string Name { get; set; }
        string PlatformName { get; }
        string NameIncludingPlatform { get; set; }
        IMakeConfiguration ConvertToMakefileConfiguration();
        IMSBuildConfiguration ConvertToMSBuildConfiguration();
        void DisableDefaultIncludeDirs();
        string OutputDirectoryName { get; set; }
        string ExpandMacros(string expr);
        bool IsMakefileConfiguration { get; }
        string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true);
        void SetCustomPropertyValue(string rulesetName, string propertyName, string value);
        IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);
        /// <summary>
        /// Returns bool, so callers must handle configurations that cannot register a change
        /// handler.
        /// </summary>
        bool TryRegisterPropertyChangeHandler(EventHandler handler);
    }
}

/*
 * Declares project-system contracts. IVCConfiguration is a build configuration that can be
 * converted to makefile or MSBuild form, expand macros, read and write custom ruleset properties
 * and run design-time targets, whose results are reached through IMSBuildResultWrapper, then
 * IMSBuildTargetOutput, then each IMSBuildTargetItem. IProjectFolder and IProjectFile give a
 * read-only tree of folders and files with per-configuration build exclusion.
 */
using System;
using System.Collections.Generic;

namespace GalleRio
{
    public interface IVCConfiguration
    {
        void Remove();

        string Name { get; set; }
        string PlatformName { get; }
        /// <summary>
        /// Unlike PlatformName, which is read-only, the combined name can be set.
        /// </summary>
        string NameIncludingPlatform { get; set; }

        IMakeConfiguration ConvertToMakefileConfiguration();
        IMSBuildConfiguration ConvertToMSBuildConfiguration();

        void DisableDefaultIncludeDirs();

        string OutputDirectoryName { get; set; }

        string ExpandMacros(string expr);

        bool IsMakefileConfiguration { get; }

        /// <summary>
        /// Variable expansion is on unless the caller passes false.
        /// </summary>
        string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true);

        void SetCustomPropertyValue(string rulesetName, string propertyName, string value);

        /// <summary>
        /// Targets are passed as a params array, so several can be built in one call and their
        /// outputs read by name afterwards.
        /// </summary>
        IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);

        bool TryRegisterPropertyChangeHandler(EventHandler handler);
    }

    public interface IMSBuildConfiguration : IVCConfiguration
    {
        string IncludeDirectories { get; set; }
        string PreprocessorMacros { get; set; }
        string AdditionalDependencies { get; set; }
        string AdditionalLibraryDirectories { get; set; }
        string DebugDirectory { get; set; }
        void SetBasicSettings(bool isDebug);
    }

    public interface IProjectFolder
    {
        IProjectFolder[] Subfolders { get; }
        IProjectFile[] Files { get; }
        string Name { get; }
    }
    public interface IProjectFile
    {
        string FullPath { get; }

        void ExcludeFromBuild(string configurationName, bool exclude);
        string ExpandMacros(string configurationName, string expr);
        /// <summary>
        /// Exclusion is queried and set per configuration name, so the same file can build in one
        /// configuration and not another.
        /// </summary>
        bool IsExcludedFromBuild(string configurationName);

        string ItemType { get; set; }
        void ReplaceRelativePath(string newRelativePath);
        string GetCustomPropertyValue(string cfgName,string propertyName);
    }

    public interface IMSBuildResultWrapper
    {
        IMSBuildTargetOutput GetTargetOutput(string targetName);
    }
    public interface IMSBuildTargetOutput
    {
        IEnumerable<IMSBuildTargetItem> Items { get; }
    }
    public interface IMSBuildTargetItem
    {
        string RelativePath { get; }
        string GetMetadata(string key);
    }
}

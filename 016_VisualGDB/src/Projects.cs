/*
 * Adapts Visual Studio C++ project-engine file and filter objects to the plugin interfaces
 * IProjectFile and IProjectFolder, so callers never touch the COM types directly. VcProjectFolder
 * exposes a filter's child filters and files as freshly built wrappers. VcProjectFile reads and
 * changes per-configuration state by scanning the file's FileConfigurations collection for a
 * configuration whose name exactly equals the requested one. The only state kept is the wrapped
 * native object, so every change goes straight to the project model.
 */
using System;
using EnvDTE;
using EnvDTE80;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VisualGDBExtensibility;
using VisualGDBExpressions;
using VisualGDB.Interfaces.Plugins;
using VCProject = Microsoft.VisualStudio.VCProjectEngine.VCProject;
using SolutionConfigurationDictionary =
 System.Collections.Generic.Dictionary<System.Tuple<string, string>, System.Tuple<string, string>>;
using VCFile = Microsoft.VisualStudio.VCProjectEngine.VCFile;
using VCProrojectConfiguration = Microsoft.VisualStudio.VCProjectEngine.VCConfiguration;
using VCProjectEngine = Microsoft.VisualStudio.VCProjectEngine;
using VCToolList = System.Collections.Generic.List<Microsoft.VisualStudio.VCProjectEngine.VCTool>;
using System.ComponentModel.Design;
using CPPCompilerSymbol = VisualGDB.Interfaces.Plugins.CompilerSymbol;
using FlexibleSourceType = System.Tuple<System.Text.RegularExpressions.Regex, VisualGDB.Interfaces.Plugins.ProjectType, bool, int>;
using System.Windows;
using VisualStudioDTE = EnvDTE80.DTE2;
using Microsoft.VisualStudio.Text.Editor;
using System.Runtime.CompilerServices;

#region IProjectFile implementations

class VcProjectFile : VisualGDB.Interfaces.Plugins.IProjectFile
{
    private VCFile m_NativeItem;

    public VcProjectFile(VCFile nativeItem)
    {
        m_NativeItem = nativeItem;
    }

    public string FullPath
    {
        get
        {
            return m_NativeItem.FullPath;
        }
    }

    /// <summary>
    /// Visits every file configuration rather than stopping at the first match, and sets the flag
    /// on each one with that exact name; if no name matches, nothing changes.
    /// </summary>
    public void ExcludeFromBuild(string configName, bool flag)
    {
        var configs = (VCProjectEngine.IVCCollection)m_NativeItem.FileConfigurations;
        // The project-engine collection is indexed from 1, so the loop runs from 1 through Count
        // inclusive.
        for (int i = 1; i <= configs.Count; i++)
        {
            var cfg = (VCProjectEngine.VCFileConfiguration)configs.Item(i);
            if (cfg.Name == configName)
                cfg.ExcludedFromBuild = flag;
        }
    }

    /// <summary>
    /// Evaluates the string with the first configuration whose name matches; returns null when none
    /// matches, so callers must tell that apart from an empty evaluation.
    /// </summary>
    public string ExpandMacros(string configName, string str)
    {
        var configs = (VCProjectEngine.IVCCollection)m_NativeItem.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            var cfg = (VCProjectEngine.VCFileConfiguration)configs.Item(i);
            if (cfg.Name == configName)
                return cfg.Evaluate(str);
        }

        return null;
    }

    public void ReplaceRelativePath(string relativePath)
    {
        m_NativeItem.RelativePath = relativePath;
    }

    /// <summary>
    /// An unknown configuration name yields false, so it reads the same as a file that is included
    /// in the build.
    /// </summary>
    public bool IsExcludedFromBuild(string configName)
    {
        var configs = (VCProjectEngine.IVCCollection)m_NativeItem.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            var cfg = (VCProjectEngine.VCFileConfiguration)configs.Item(i);
            if (cfg.Name == configName)
                return cfg.ExcludedFromBuild;
        }

        return false;
    }

    public string ItemType
    {
        get
        {
            return m_NativeItem.ItemType;
        }
        set
        {
            m_NativeItem.ItemType = value;
        }
    }

    /// <summary>
    /// Uses the tool attached to the matching file configuration; throws if that tool cannot supply
    /// rule properties, and returns null if no configuration has the name.
    /// </summary>
    public string GetCustomPropertyValue(string configName, string propertyName)
    {
        var configs = (VCProjectEngine.IVCCollection)m_NativeItem.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            var cfg = (VCProjectEngine.VCFileConfiguration)configs.Item(i);
            if (cfg.Name == configName)
            {
                var storage = cfg.Tool as VCProjectEngine.IVCRulePropertyStorage;
                if (storage == null)
                    throw new InvalidOperationException("The file item does not contain any custom properties");

                return storage.GetEvaluatedPropertyValue(propertyName);
            }
        }

        return null;
    }
}

class VcProjectFolder : VisualGDB.Interfaces.Plugins.IProjectFolder
{
    Microsoft.VisualStudio.VCProjectEngine.VCFilter m_NativeFolder;
    bool m_TalkToRemote;

    /// <summary>
    /// A null filter throws at once, so the properties below can use m_NativeFolder without null
    /// checks.
    /// </summary>
    public VcProjectFolder(Microsoft.VisualStudio.VCProjectEngine.VCFilter nativeFolder, bool talkToRemote = false)
    {
        if (nativeFolder == null)
            throw new ArgumentException("Trying to wrap a non-existing folder");

        m_NativeFolder = nativeFolder;
        m_TalkToRemote = talkToRemote;
    }

    public VisualGDB.Interfaces.Plugins.IProjectFolder[] Subfolders
    {
        get
        {
            var result = new List<VisualGDB.Interfaces.Plugins.IProjectFolder>();
            // With no child filters, Subfolders returns an empty array.
            if(m_NativeFolder.Filters != null)
            {
                var subFolders = (VCProjectEngine.IVCCollection) m_NativeFolder.Filters;
                // New wrappers are built on each read, so two reads give distinct objects over the
                // same native filters.
                foreach(VCProjectEngine.VCFilter subFolder in subFolders)
                    result.Add(new VcProjectFolder(subFolder));
            }

            return result.ToArray();
        }
    }

    public VisualGDB.Interfaces.Plugins.IProjectFile[] Files
    {
        get
        {
            var result = new List<VisualGDB.Interfaces.Plugins.IProjectFile>();
            // Each entry of the filter's Files collection becomes a new VcProjectFile, built again
            // on each read.
            var nativeFiles = (VCProjectEngine.IVCCollection)m_NativeFolder.Files;
            foreach(VCFile nativeFile in nativeFiles)
                result.Add(new VcProjectFile(nativeFile));

            return result.ToArray();
        }
    }

    public string Name
    {
        get
        {
            return m_NativeFolder.Name;
        }
    }
}

#endregion

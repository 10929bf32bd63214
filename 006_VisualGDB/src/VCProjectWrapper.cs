/*
 * Wraps Visual Studio C++ project items, meaning files and filter folders, behind the plugin
 * interfaces IProjectFile and IProjectFolder. File operations that depend on a build configuration
 * scan the file's configuration collection and compare each entry's Name exactly with the
 * requested name. Folder properties build new wrapper objects on every read, so the arrays they
 * return are snapshots.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;

#nullable disable

internal class VcProjectFile : IProjectFile
{
	private VCFile m_VCFile;

	public string FullPath => m_VCFile.FullPath;

	public VcProjectFile(VCFile vcFile)
	{
		m_VCFile = vcFile;
	}

	public void ExcludeFromBuild(string configuration, bool value)
	{
		IVCCollection collection = (IVCCollection)m_VCFile.FileConfigurations;
		// The loop runs from 1 to Count inclusive, matching the collection's 1-based Item
		// indexing.
		for (int i = 1; i <= collection.Count; i++)
		{
			VCFileConfiguration fileConfiguration = (VCFileConfiguration)collection.Item(i);
			// Every configuration whose name matches is updated. If no name matches, nothing
			// changes and no error is raised.
			if (fileConfiguration.Name == configuration)
			{
				fileConfiguration.ExcludedFromBuild = value;
			}
		}
	}

	public string ExpandMacros(string configuration, string text)
	{
		IVCCollection collection = (IVCCollection)m_VCFile.FileConfigurations;
		for (int i = 1; i <= collection.Count; i++)
		{
			VCFileConfiguration fileConfiguration = (VCFileConfiguration)collection.Item(i);
			if (fileConfiguration.Name == configuration)
			{
				// Only the first matching configuration evaluates the text. Null means no
				// configuration had that name.
				return fileConfiguration.Evaluate(text);
			}
		}
		return null;
	}

	public void ReplaceRelativePath(string newPath)
	{
		m_VCFile.RelativePath = newPath;
	}

	public bool IsExcludedFromBuild(string configuration)
	{
		IVCCollection collection = (IVCCollection)m_VCFile.FileConfigurations;
		for (int i = 1; i <= collection.Count; i++)
		{
			VCFileConfiguration fileConfiguration = (VCFileConfiguration)collection.Item(i);
			if (fileConfiguration.Name == configuration)
				return fileConfiguration.ExcludedFromBuild;
		}
		// An unknown configuration name reads as not excluded.
		return false;
	}

	public string ItemType
	{
		get
		{
			return m_VCFile.ItemType;
		}
		set
		{
			m_VCFile.ItemType = value;
		}
	}

	public string GetCustomPropertyValue(string configuration, string propertyName)
	{
		IVCCollection collection = (IVCCollection)m_VCFile.FileConfigurations;
		for (int i = 1; i <= collection.Count; i++)
		{
			VCFileConfiguration fileConfiguration = (VCFileConfiguration)collection.Item(i);
			if (fileConfiguration.Name == configuration)
			{
				var tool = fileConfiguration.Tool as IVCRulePropertyStorage;
				// A matching configuration without rule-based property storage throws. A null
				// return instead means no configuration matched.
				if (tool == null)
					throw new InvalidOperationException("The file item does not contain any custom properties");
				return tool.GetEvaluatedPropertyValue(propertyName);
			}
		}
		return null;
	}
}
internal class VcProjectFolder : IProjectFolder
{
	private VCFilter m_VCFilter;

	private readonly bool m_AutoOpen;

	public IProjectFolder[] Subfolders
	{
		// A null Filters collection yields an empty array. Each child is wrapped with autoOpen
		// left at false.
		get
		{
			List<IProjectFolder> list = new List<IProjectFolder>();
			if (m_VCFilter.Filters != null)
			{
				foreach (VCFilter filter in (IVCCollection)m_VCFilter.Filters)
				{
					list.Add(new VcProjectFolder(filter));
				}
			}
			return list.ToArray();
		}
	}

	public IProjectFile[] Files
	{
		get
		{
			List<IProjectFile> list = new List<IProjectFile>();
			foreach (VCFile file in (IVCCollection)m_VCFilter.Files)
			{
				list.Add(new VcProjectFile(file));
			}
			return list.ToArray();
		}
	}

	public string Name => m_VCFilter.Name;

	public VcProjectFolder(VCFilter filter, bool autoOpen = false)
	{
		// A null filter is rejected here, so the properties can assume m_VCFilter is set.
		if (filter == null)
		{
			throw new ArgumentException("Trying to wrap a non-existing folder");
		}
		m_VCFilter = filter;
		m_AutoOpen = autoOpen;
	}
}

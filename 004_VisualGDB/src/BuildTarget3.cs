using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// A VC project as the backend sees it: its project file, the IVCProject the IDE hands in (null
/// outside the IDE), the active "Configuration|Platform" and the per-configuration properties that
/// the project file stores in its conditioned PropertyGroup elements.
/// </summary>
public class BuildTarget3
{
	const string MSBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

	readonly IVCProject _VCProject;
	XmlDocument _Document;
	bool _Modified;

	public BuildTarget3(string projectFilePath, IVCProject vcProject = null)
	{
		if (projectFilePath == null)
			throw new ArgumentNullException(nameof(projectFilePath));
		ProjectFilePath = Path.GetFullPath(projectFilePath);
		_VCProject = vcProject;
	}

	public string ProjectFilePath { get; }

	public virtual string Name => _VCProject?.Name ?? Path.GetFileNameWithoutExtension(ProjectFilePath);

	public virtual IVCProject VCProject => _VCProject;

	string _ActiveConfiguration;

	/// <summary>
	/// The active configuration in the "Configuration|Platform" form that IVCConfiguration.NameIncludingPlatform
	/// uses. Until one is set, the first configuration that the project file lists is active.
	/// </summary>
	public virtual string ActiveConfiguration
	{
		get => _ActiveConfiguration ?? ConfigurationNames.FirstOrDefault();
		set => _ActiveConfiguration = value;
	}

	XmlDocument Document
	{
		get
		{
			if (_Document == null)
			{
				var doc = new XmlDocument { PreserveWhitespace = true };
				doc.Load(ProjectFilePath);
				_Document = doc;
			}
			return _Document;
		}
	}

	XmlNamespaceManager CreateNamespaceManager()
	{
		var nsManager = new XmlNamespaceManager(Document.NameTable);
		nsManager.AddNamespace("prj", MSBuildNamespace);
		return nsManager;
	}

	/// <summary>
	/// The "Configuration|Platform" names of the project's ProjectConfiguration items, in file order.
	/// </summary>
	public string[] ConfigurationNames
	{
		get
		{
			var result = new List<string>();
			foreach (XmlElement item in Document.DocumentElement.SelectNodes("prj:ItemGroup/prj:ProjectConfiguration[@Include]", CreateNamespaceManager()))
				result.Add(item.GetAttribute("Include"));
			return result.ToArray();
		}
	}

	static string MakeCondition(string configuration) => string.Format("'$(Configuration)|$(Platform)'=='{0}'", configuration);

	static bool ConditionMatches(string condition, string configuration)
	{
		// Visual Studio writes the condition with varying spaces around '=='.
		return string.Equals(condition.Replace(" ", ""), MakeCondition(configuration).Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
	}

	IEnumerable<XmlElement> GetApplicableGroups(string configuration)
	{
		foreach (XmlElement group in Document.DocumentElement.SelectNodes("prj:PropertyGroup", CreateNamespaceManager()))
		{
			string condition = group.GetAttribute("Condition");
			if (condition == "" || (configuration != null && ConditionMatches(condition, configuration)))
				yield return group;
		}
	}

	/// <summary>
	/// Returns the value that MSBuild would see for the property in the given configuration: the last
	/// definition in an unconditioned PropertyGroup or in one conditioned on that configuration, or null
	/// when the file defines none. A definition with a condition of its own is skipped unless it names
	/// the same configuration.
	/// </summary>
	public string GetPropertyValue(string configuration, string propertyName)
	{
		string result = null;
		foreach (var group in GetApplicableGroups(configuration))
			foreach (XmlNode node in group.ChildNodes)
			{
				if (!(node is XmlElement element) || element.LocalName != propertyName)
					continue;
				string condition = element.GetAttribute("Condition");
				if (condition != "" && (configuration == null || !ConditionMatches(condition, configuration)))
					continue;
				result = element.InnerText;
			}
		return result;
	}

	/// <summary>
	/// Stores the property in the PropertyGroup conditioned on the configuration (created after the last
	/// PropertyGroup when the file has none). The file is written by Save().
	/// </summary>
	public void SetPropertyValue(string configuration, string propertyName, string value)
	{
		if (configuration == null)
			throw new ArgumentNullException(nameof(configuration));

		XmlElement group = null;
		foreach (XmlElement candidate in Document.DocumentElement.SelectNodes("prj:PropertyGroup[@Condition]", CreateNamespaceManager()))
			if (ConditionMatches(candidate.GetAttribute("Condition"), configuration) && candidate.GetAttribute("Label") == "")
				group = candidate;

		if (group == null)
		{
			group = Document.CreateElement("PropertyGroup", MSBuildNamespace);
			group.SetAttribute("Condition", MakeCondition(configuration));
			var lastGroup = Document.DocumentElement.SelectNodes("prj:PropertyGroup", CreateNamespaceManager()).OfType<XmlElement>().LastOrDefault();
			if (lastGroup != null)
				Document.DocumentElement.InsertAfter(group, lastGroup);
			else
				Document.DocumentElement.AppendChild(group);
		}

		var element = group.ChildNodes.OfType<XmlElement>().LastOrDefault(e => e.LocalName == propertyName && e.GetAttribute("Condition") == "");
		if (element == null)
		{
			element = Document.CreateElement(propertyName, MSBuildNamespace);
			group.AppendChild(element);
		}

		if (element.InnerText != value)
		{
			element.InnerText = value ?? "";
			_Modified = true;
		}
	}

	/// <summary>
	/// Writes the properties changed through SetPropertyValue back to the project file; a project
	/// without changes is left untouched.
	/// </summary>
	public virtual void Save()
	{
		if (!_Modified)
			return;
		Document.Save(ProjectFilePath);
		_Modified = false;
	}
}

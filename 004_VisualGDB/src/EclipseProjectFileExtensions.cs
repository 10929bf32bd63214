using System.Linq;
using System.Xml;
using VisualGDB.Backend;

/// <summary>
/// Edits the linked resources of an Eclipse project file (the .project of a Vitis app): the files
/// from outside the app's directory that the app builds, each under a name inside the app
/// (projectDescription/linkedResources/link with name, type and location); and its C++ nature.
/// </summary>
public static class EclipseProjectFileExtensions
{
	static XmlElement FindLink(XmlDocument doc, string name) => doc.SelectNodes("/projectDescription/linkedResources/link").OfType<XmlElement>().FirstOrDefault(l => l["name"]?.InnerText == name);

	public static void AddResource(string projectFile, EclipseResource resource)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var root = doc.DocumentElement;
		var links = root["linkedResources"] ?? (XmlElement)root.AppendChild(doc.CreateElement("linkedResources"));
		var link = FindLink(doc, resource.Name);
		if (link == null)
			link = (XmlElement)links.AppendChild(doc.CreateElement("link"));
		else
			link.RemoveAll();
		link.AppendChild(doc.CreateElement("name")).InnerText = resource.Name;
		link.AppendChild(doc.CreateElement("type")).InnerText = resource.Type ?? "1";
		link.AppendChild(doc.CreateElement("location")).InnerText = resource.RelativePath;
		doc.Save(projectFile);
	}

	/// <summary>
	/// The nature of an Eclipse C/C++ project that also builds C++ sources (a C-only project has
	/// only the C nature).
	/// </summary>
	public const string CppNature = "org.eclipse.cdt.core.ccnature";

	/// <summary>
	/// Whether the project (projectDescription/natures) has the C++ nature.
	/// </summary>
	public static bool HasCppNature(string projectFile)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		return doc.SelectNodes("/projectDescription/natures/nature").OfType<XmlElement>().Any(n => n.InnerText.Trim() == CppNature);
	}

	/// <summary>
	/// Gives a C project the C++ nature, so that its generated makefiles build its C++ sources too;
	/// a project that has it stays as it is.
	/// </summary>
	public static void AddCppNature(string projectFile)
	{
		if (HasCppNature(projectFile))
			return;
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var root = doc.DocumentElement;
		var natures = root["natures"] ?? (XmlElement)root.AppendChild(doc.CreateElement("natures"));
		natures.AppendChild(doc.CreateElement("nature")).InnerText = CppNature;
		doc.Save(projectFile);
	}

	/// <summary>
	/// Gives the linked resource another name, or removes it when newName is null; nothing changes
	/// when the file links no resource of that name.
	/// </summary>
	public static void RenameOrDeleteResource(string projectFile, string name, string newName)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var link = FindLink(doc, name);
		if (link == null)
			return;
		if (newName == null)
			link.ParentNode.RemoveChild(link);
		else
			link["name"].InnerText = newName;
		doc.Save(projectFile);
	}
}
